// The start: loads the level-loader stand-in and UltraMisery as the loader would, loads a
// scene, runs some frames and destroys the plug-in. What it prints is the plug-in's own log.
using UltraMisery.Example;

Host.Load<AngryLevelLoader.Plugin>();
var plugin = Host.Load<UltraMisery.Plugin>();
Host.LoadScene("Main Menu");
Host.RunFrames(60);
Host.Unload(plugin);
