// Stand-in for the game's "got it" messages and what they touch: the power-up message (one kind per skill),
// the tool-crest message, the message lock on the UI, and the HUD camera. Plain: a message is a copy of its
// prefab that logs what it shows and calls back when it goes away.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PowerUpGetMsg : MonoBehaviour
{
    public enum PowerUps { Dash, WallJump, HarpoonDash, DoubleJump, SuperJump, Brolly }

    private Action onEnd;

    public static void Spawn(PowerUpGetMsg prefab, PowerUps skill, Action onEnd)
    {
        var msg = Instantiate(prefab);
        msg.onEnd = onEnd;
        msg.gameObject.SetActive(true);
        msg.Setup(skill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(PowerUps skill) => Debug.Log("[Game] power-up message: " + skill);

    private void OnDestroy() => onEnd?.Invoke();
}

public class ToolCrestUIMsg : MonoBehaviour
{
    private Action afterMsg;

    public static void Spawn(ToolCrest crest, GameObject prefab, Action afterMsg)
    {
        var go = Instantiate(prefab);
        go.AddComponent<ToolCrestUIMsg>().afterMsg = afterMsg;
        go.SetActive(true);
        Debug.Log("[Game] crest message: " + crest.name);
    }

    private void OnDestroy() => afterMsg?.Invoke();
}

/// <summary>Marks the UI as showing a message, which holds other messages back.</summary>
public class UIMsgProxy : MonoBehaviour
{
    public bool isInMsg;
    public void SetIsInMsg(bool value) => isInMsg = value;
}

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance { get; private set; }
    private void Awake() => instance = this;
    public void HUDIn() => Debug.Log("[Game] HUD in");
}
