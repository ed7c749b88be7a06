// Stand-in for the game's "got it" messages and what they touch: the power-up message (one kind per skill),
// the tool-crest message, what a got-item message's FSM plays, the message lock on the UI, and the HUD camera.
// Plain: a message is a copy of its prefab that logs what it shows, closes itself a few seconds later and calls
// back when it goes away.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class PowerUpGetMsg : MonoBehaviour
{
    public enum PowerUps { Dash, WallJump, HarpoonDash, DoubleJump, SuperJump, Brolly }

    /// <summary>Seconds a message stays on screen before it closes itself.</summary>
    public const float ShowSeconds = 3f;

    /// <summary>Each skill's art, by PowerUps value.</summary>
    public Sprite[] arts;
    private Action onEnd;

    /// <summary>A copy of the prefab under the UI, set up for the skill; onEnd is called when it closes.</summary>
    public static void Spawn(PowerUpGetMsg prefab, PowerUps skill, Action onEnd)
    {
        var msg = Instantiate(prefab, UIManager.instance?.UICanvas.transform);
        msg.onEnd = onEnd;
        msg.gameObject.SetActive(true);
        msg.Setup(skill);
    }

    /// <summary>Shows the skill: its name in "Item Name", its art on "Prompt_Art".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(PowerUps skill)
    {
        transform.Find("Item Name").GetComponent<TMP_Text>().text = skill.ToString();
        transform.Find("Prompt_Art").GetComponent<SpriteRenderer>().sprite = arts[(int)skill];
        Debug.Log("[Game] power-up message: " + skill);
    }

    private IEnumerator Start()
    {
        yield return new WaitForSeconds(ShowSeconds);
        Destroy(gameObject);
    }

    private void OnDestroy() => onEnd?.Invoke();
}

public class ToolCrestUIMsg : MonoBehaviour
{
    private Action afterMsg;

    public static void Spawn(ToolCrest crest, GameObject prefab, Action afterMsg)
    {
        var go = Instantiate(prefab, UIManager.instance?.UICanvas.transform);
        go.AddComponent<ToolCrestUIMsg>().afterMsg = afterMsg;
        go.SetActive(true);
        Debug.Log("[Game] crest message: " + crest.name);
    }

    private IEnumerator Start()
    {
        yield return new WaitForSeconds(PowerUpGetMsg.ShowSeconds);
        Destroy(gameObject);
    }

    private void OnDestroy() => afterMsg?.Invoke();
}

/// <summary>
/// What a got-item message's "Msg Control" FSM plays: as the FSM starts, in the first frame the message shows, it takes
/// its Item as an event (an item with a state of its own, such as the silk heart, goes there) and the Item is written
/// as the name with two message lines; then the message closes.
/// </summary>
public class UIMsgDisplay : MonoBehaviour
{
    private IEnumerator Start()
    {
        var fsm = GetComponent<PlayMakerFSM>();
        string item = fsm.FsmVariables.GetFsmString("Item")?.Value;
        Debug.Log($"[Game] message {name}: {item}");
        if (!string.IsNullOrEmpty(item))
        {
            fsm.SendEvent(item);
            transform.Find("Item Name").GetComponent<TMP_Text>().text = item;
            transform.Find("Msg 1").GetComponent<TMP_Text>().text = "Got " + item;
            transform.Find("Msg 2").GetComponent<TMP_Text>().text = "Use " + item;
        }
        yield return new WaitForSeconds(PowerUpGetMsg.ShowSeconds);
        Destroy(gameObject);
    }
}

/// <summary>Marks the UI as showing a message, which holds other messages back.</summary>
public class UIMsgProxy : MonoBehaviour
{
    public bool isInMsg;
    public void SetIsInMsg(bool value) => isInMsg = value;
}

public partial class GameCameras : MonoBehaviour
{
    public static GameCameras instance { get; private set; }
    private void Awake() => instance = this;
    public void HUDIn() { IsHudVisible = true; Debug.Log("[Game] HUD in"); }
}
