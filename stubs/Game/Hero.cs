// Stand-in for the game's hero and what touches it: the input actions and the attack-cancel flag (private fields
// that the mods read by reflection), the moves that the mods lock or gate (attack, dash, harpoon dash, float,
// wall jump, double jump, bind and heal, the cold tick), health and damage, the water controller and a water
// region, the umbrella's horizontal float motion, and the player's health, cold cover and completion. Plain: each
// move logs one "[Hero] ..." line or changes one value. Keys (stand-in only): arrows aim and turn, X attack, C
// dash, V harpoon dash, F float on/off, W wall jump, Z double jump, B bind, S into the room's water.
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;

namespace GlobalEnums
{
    public enum CollisionSide { other }
    public enum HazardType { ACID }
    public enum DamagePropertyFlags { None }
}

public partial class PlayerData
{
    public int health = 5, maxHealth = 5;
    /// <summary>The double-jump cloak; the cold tick also reads it as cover from the cold.</summary>
    public bool hasDoubleJump;
    public bool isInvincible;
    public float completionPercentage;

    /// <summary>Counts the abilities the player holds, one percent each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CountGameCompletion()
        => completionPercentage = _bools.Count(b => b.Value && b.Key.StartsWith("has")) + (hasDoubleJump ? 1 : 0);
}

/// <summary>The summary a save slot shows: its completion percentage, once anything counts.</summary>
public class SaveStats
{
    public float completionPercentage;
    public SaveStats(PlayerData playerData) { completionPercentage = playerData.completionPercentage; }

    public bool UnlockedCompletionRate { [MethodImpl(MethodImplOptions.NoInlining)] get => completionPercentage > 0; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetCompletionPercentage() => completionPercentage.ToString("0") + "%";
}

public class PlayerAction { public bool IsPressed { get; set; } }
public class HeroActions { public PlayerAction Up = new PlayerAction(), Down = new PlayerAction(), Left = new PlayerAction(), Right = new PlayerAction(); }
public class InputHandler { public HeroActions inputActions = new HeroActions(); }

public class HeroControllerStates
{
    public bool onGround = true, hazardDeath, hazardRespawning, floating;
}

public partial class HeroController
{
    private InputHandler inputHandler = new InputHandler();
    private bool allowAttackCancellingDownspikeRecovery;
    public HeroControllerStates cState = new HeroControllerStates();
    private UmbrellaMotionXV2 umbrella;

    /// <summary>The hero's art faces left: a positive x scale shows it facing left, a negative one facing right.</summary>
    private string Facing => transform.localScale.x > 0 ? "left" : "right";

    /// <summary>The first room's parts: the hero's body, water controller and umbrella motion, a water region.</summary>
    private void Start()
    {
        umbrella = new UmbrellaMotionXV2 { inputHandler = inputHandler, rb2d = gameObject.AddComponent<Rigidbody2D>() };
        gameObject.AddComponent<HeroWaterController>();
        new GameObject("Water").AddComponent<SurfaceWaterRegion>();
        GameItems.EnsureMade();
    }

    private void Update()
    {
        var a = inputHandler.inputActions;
        a.Up.IsPressed = Input.GetKey(KeyCode.UpArrow);
        a.Down.IsPressed = Input.GetKey(KeyCode.DownArrow);
        a.Left.IsPressed = Input.GetKey(KeyCode.LeftArrow);
        a.Right.IsPressed = Input.GetKey(KeyCode.RightArrow);
        if (a.Left.IsPressed != a.Right.IsPressed) transform.localScale = new Vector3(a.Left.IsPressed ? 1f : -1f, 1f, 1f);
        if (Input.GetKeyDown(KeyCode.X)) DoAttack();
        if (Input.GetKeyDown(KeyCode.C)) HeroDash();
        if (Input.GetKeyDown(KeyCode.V) && CanHarpoonDash()) Debug.Log("[Hero] harpoon dash " + Facing);
        if (Input.GetKeyDown(KeyCode.F)) { if (cState.floating) cState.floating = false; else StartFloat(); }
        if (Input.GetKeyDown(KeyCode.W)) DoWallJump();
        if (Input.GetKeyDown(KeyCode.Z) && CanDoubleJump()) Debug.Log("[Hero] double jump");
        if (Input.GetKeyDown(KeyCode.B) && CanBind()) { Debug.Log("[Hero] bind"); AddHealth(3); }
        if (Input.GetKeyDown(KeyCode.S)) GetComponent<HeroWaterController>().EnterWaterRegion(FindObjectOfType<SurfaceWaterRegion>());
        if (cState.floating) umbrella.DoAccelerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAttack()
    {
        var a = inputHandler.inputActions;
        Debug.Log("[Hero] attack " + (a.Up.IsPressed ? "up" : a.Down.IsPressed && !cState.onGround ? "down" : Facing));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HeroDash() => Debug.Log("[Hero] dash " + Facing);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHarpoonDash() => playerData.GetBool("hasHarpoonDash");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFloat() { cState.floating = true; Debug.Log("[Hero] float " + Facing); }

    /// <summary>The hero leaps off the wall the way it faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoWallJump() => Debug.Log("[Hero] wall jump " + Facing);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoubleJump() => playerData.hasDoubleJump;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBind() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddHealth(int amount)
    {
        playerData.health = Mathf.Min(playerData.maxHealth, playerData.health + amount);
        Debug.Log($"[Hero] heal {amount}, health {playerData.health}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefillHealthToMax() => AddHealth(playerData.maxHealth - playerData.health);

    /// <summary>One tick in a cold place: it hurts unless the cloak covers the hero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickFrostEffect()
    {
        if (playerData.hasDoubleJump) return;
        playerData.health--;
        Debug.Log($"[Hero] cold hurts, health {playerData.health}");
    }

    public void TakeDamage(GameObject go, CollisionSide damageSide, int damageAmount, HazardType hazardType, DamagePropertyFlags damagePropertyFlags)
    {
        playerData.health -= damageAmount;
        Debug.Log($"[Hero] hurt by {hazardType}, health {playerData.health}");
    }
}

public class SurfaceWaterRegion : MonoBehaviour { }

public class HeroWaterController : MonoBehaviour
{
    public bool swimming;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterWaterRegion(SurfaceWaterRegion surfaceWater)
    {
        swimming = true;
        Debug.Log("[Hero] swims in " + surfaceWater.name);
    }
}

/// <summary>A state action that moves a body: the body it moves.</summary>
public abstract class RigidBody2dActionBase : FsmStateAction { public Rigidbody2D rb2d; }

/// <summary>The umbrella float's sideways motion: held left/right speeds the body up that way, no input slows it.</summary>
public class UmbrellaMotionXV2 : RigidBody2dActionBase
{
    public InputHandler inputHandler;
    public FsmFloat maxSpeed = new FsmFloat { Value = 8f }, accelerationFactor = new FsmFloat { Value = 1f }, decelerationFactor = new FsmFloat { Value = 0.5f };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAccelerate()
    {
        var a = inputHandler.inputActions;
        float x = rb2d.linearVelocity.x;
        if (a.Right.IsPressed) x = Mathf.Min(maxSpeed.Value, x + accelerationFactor.Value);
        else if (a.Left.IsPressed) x = Mathf.Max(-maxSpeed.Value, x - accelerationFactor.Value);
        else x = x > 0 ? Mathf.Max(0f, x - decelerationFactor.Value) : Mathf.Min(0f, x + decelerationFactor.Value);
        rb2d.linearVelocity = new Vector2(x, rb2d.linearVelocity.y);
    }
}
