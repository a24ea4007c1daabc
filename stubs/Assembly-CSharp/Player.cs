// Stand-in for the game's own classes (Assembly-CSharp): the player, input and loadouts.
using UnityEngine;
using UnityEngine.InputSystem;

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp;
    public bool dead;
    public bool activated;
    public bool jumping;
    public bool levelOver;
    public bool ridingRocket;
    public int fakeFallRequests;
    public int currentWallJumps;
    public Rigidbody rb;
    public GroundCheck gc;
    private bool jumpCooldown;

    public void FixedUpdate() { }
    private void HandleInputs() { }
    public void WallJump() { }
    public void Jump() { }
    /// <summary>
    /// Lowers no hp here, unlike the game's, which hurts the player.
    /// </summary>
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false, bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false) { }
}

public class GroundCheck : MonoBehaviour
{
    public bool onGround;
}

public class HookArm : MonoBehaviour
{
    private EnemyIdentifier caughtEid;
    private bool lightTarget;
    private GroundCheckEnemy enemyGroundCheck;
    private Rigidbody enemyRigidbody;

    public void FixedUpdate() { }
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource;
}

public class PlayerInput
{
    public InputActionState Jump;
}

public class InputActionState
{
    public InputAction Action;

    public bool IsPressed { get; set; }
    public bool WasPerformedThisFrame { get; set; }
    public bool WasCanceledThisFrame { get; set; }
}

public class ForcedLoadout
{
}

public class PlayerLoadout
{
    public void SetLoadout() { }
}

public class PlayerLoadoutTarget
{
    public void CommitLoadout(ForcedLoadout loadout) { }
}

public class GunSetter : MonoBehaviour
{
    public ForcedLoadout forcedLoadout;

    public void ResetWeapons() { }
    private void CheckWeapon() { }
    public void ForceWeapon() { }
}

public class FistControl : MonoBehaviour
{
    public ForcedLoadout forcedLoadout;

    public void ResetFists() { }
}

public class PlayerPosInfo : MonoBehaviour
{
}
