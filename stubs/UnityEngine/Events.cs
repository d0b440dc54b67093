// Stand-in for Unity's events: listeners kept in memory and called on Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

/// <summary>
/// This stub's base class is empty, unlike Unity's UnityEventBase, which also holds listeners set
/// in the Inspector and provides RemoveAllListeners.
/// </summary>
public abstract class UnityEventBase { }

public class UnityEvent : UnityEventBase
{
    readonly List<UnityAction> calls = new List<UnityAction>();
    public void AddListener(UnityAction call) => calls.Add(call);
    public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
}

public abstract class UnityEvent<T0> : UnityEventBase
{
    readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) => calls.Add(call);
    public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
}
