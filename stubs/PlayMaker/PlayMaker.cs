// Stand-in for the engine's visual scripting add-on: a state machine component (PlayMakerFSM) with named states,
// each holding actions run on entry and transitions taken on events, and named variables. Also the actions the
// code names: ConvertFloatToString and BuildString fill their string variable; the others only hold their fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public Fsm Fsm { get; set; } = new Fsm();
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public FsmVariables FsmVariables => Fsm.Variables;
    public FsmState[] FsmStates => Fsm.States.ToArray();
    public string ActiveStateName => Fsm.ActiveState?.Name;

    /// <summary>Enters the start state once enabled with one (a copy of a prefab at once, so it takes events), else at Start.</summary>
    private void OnEnable() => Start();
    private void Start() { if (Fsm.ActiveState == null && Fsm.StartState != null) SetState(Fsm.StartState); }

    public void SetState(string stateName) => Fsm.Enter(Fsm.GetState(stateName), this);

    /// <summary>Takes the active state's transition for the event, if it has one.</summary>
    public void SendEvent(string eventName)
    {
        if (Fsm.ActiveState != null && Fsm.ActiveState.Transitions.TryGetValue(eventName, out var target))
            Fsm.Enter(Fsm.GetState(target), this);
    }
}

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public string Name { get; set; } = "FSM";
        public string StartState { get; set; }
        public List<FsmState> States { get; set; } = new List<FsmState>();
        public FsmVariables Variables { get; set; } = new FsmVariables();
        public FsmState ActiveState { get; private set; }
        public GameObject GameObject { get; private set; }

        public FsmState GetState(string stateName) => States.FirstOrDefault(s => s.Name == stateName);

        internal void Enter(FsmState state, PlayMakerFSM owner)
        {
            if (state == null) return;
            GameObject = owner.gameObject;
            ActiveState = state;
            Debug.Log($"[FSM] {owner.name}/{Name}: {state.Name}");
            foreach (var action in state.Actions)
            {
                if (!action.Enabled) continue;
                action.Fsm = this;
                action.OnEnter();
            }
            if (state.FinishEvent != null && ActiveState == state) owner.SendEvent(state.FinishEvent);
        }
    }

    public class FsmState
    {
        public string Name { get; set; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        /// <summary>Event name to the name of the state it leads to.</summary>
        public Dictionary<string, string> Transitions { get; set; } = new Dictionary<string, string>();
        /// <summary>An event sent once the actions have run, if any.</summary>
        public string FinishEvent { get; set; }
    }

    public abstract class FsmStateAction
    {
        public bool Enabled { get; set; } = true;
        public Fsm Fsm { get; set; }
        public virtual void OnEnter() { }
    }

    public class NamedVariable { public string Name { get; set; } }
    public class FsmString : NamedVariable { public string Value { get; set; } = ""; }
    public class FsmFloat : NamedVariable { public float Value { get; set; } }
    public class FsmObject : NamedVariable { public UnityEngine.Object Value { get; set; } }

    public class FsmVariables
    {
        public List<NamedVariable> All { get; set; } = new List<NamedVariable>();
        public T Add<T>(string name) where T : NamedVariable, new() { var v = new T { Name = name }; All.Add(v); return v; }
        public FsmString GetFsmString(string name) => All.OfType<FsmString>().FirstOrDefault(v => v.Name == name);
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Writes a float variable as text into a string variable.</summary>
    public class ConvertFloatToString : FsmStateAction
    {
        public FsmFloat floatVariable;
        public FsmString stringVariable;
        public string format = "0";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            if (floatVariable != null && stringVariable != null) stringVariable.Value = floatVariable.Value.ToString(format);
        }
    }

    /// <summary>Joins string parts into a string variable.</summary>
    public class BuildString : FsmStateAction
    {
        public FsmString[] stringParts = new FsmString[0];
        public string separator = "";
        public FsmString storeResult;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            if (storeResult != null) storeResult.Value = string.Join(separator, stringParts.Select(p => p?.Value));
        }
    }

    /// <summary>Checks a player-data bool; the game's pop-ups use it to skip a step already done.</summary>
    public class PlayerDataVariableTest : FsmStateAction { }

    public class ApplyMusicCue : FsmStateAction { public FsmObject musicCue = new FsmObject(); }

    public class TransitionToAudioSnapshot : FsmStateAction
    {
        public FsmObject snapshot = new FsmObject();
        public FsmFloat transitionTime = new FsmFloat();
    }
}
