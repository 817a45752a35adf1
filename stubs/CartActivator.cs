// Stand-in for the host runtime's CartActivator library: the attributes that mark a cart's I/O,
// routines and utilities, the cart base class and the ladder-logic base class. Just what lets the
// cart's code run; stubs/Host plays the host that reads the attributes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CartActivator
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UseManualController : Attribute
    {
        public Type manualController;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UseLadderLogic : Attribute
    {
        public Type logic;
        public int scanInterval;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsUpperIO : Attribute
    {
        public string desc;
        public bool timeOutReset;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsLowerIO : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class IOObjectMonitor : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsInitParam : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class IOObjectUtility : Attribute
    {
    }

    public class CartDefinition
    {
        public static class CartState
        {
            public const int NotStart = -1;
        }

        public bool GhostMode;
        public int State = CartState.NotStart;

        public virtual void CommunicationInit()
        {
        }

        // ------------------- 控制优先级 -------------------
        private static readonly object PriorityLock = new object();
        private static int _claimedPriority;
        private static DateTime _claimRenewed = DateTime.MinValue;

        /// <summary>The claimed level, or 0 once no claim has been renewed for a second.</summary>
        public static int currentPriority
        {
            get
            {
                lock (PriorityLock)
                {
                    return DateTime.Now - _claimRenewed > TimeSpan.FromSeconds(1) ? 0 : _claimedPriority;
                }
            }
        }

        /// <summary>Grants and renews a claim at or above the current level.</summary>
        public static bool testPriority(int priority, string name)
        {
            lock (PriorityLock)
            {
                if (priority < currentPriority)
                {
                    return false;
                }
                _claimedPriority = priority;
                _claimRenewed = DateTime.Now;
                return true;
            }
        }
    }

    public abstract class LadderLogic<T> where T : CartDefinition
    {
        public T cart;
        private readonly Dictionary<MethodInfo, DateTime> _triggerSince = new Dictionary<MethodInfo, DateTime>();
        private DateTime _flipFlopTime = DateTime.MinValue;

        public abstract void Operation(int iteration);

        /// <summary>Runs the action once after the condition has held for ms; re-armed when it goes false.</summary>
        protected void TriggerOnce(bool condition, int ms, Action action)
        {
            if (!condition)
            {
                _triggerSince.Remove(action.Method);
                return;
            }
            if (!_triggerSince.TryGetValue(action.Method, out var since))
            {
                _triggerSince[action.Method] = since = DateTime.Now;
            }
            if (since != DateTime.MaxValue && (DateTime.Now - since).TotalMilliseconds >= ms)
            {
                _triggerSince[action.Method] = DateTime.MaxValue;  // 已触发，条件失效后重新计时
                action();
            }
        }

        /// <summary>Alternates the value between a and b every ms.</summary>
        protected void FlipFlop(ref int value, int ms, int a, int b)
        {
            if (value != a && value != b)
            {
                value = a;
                _flipFlopTime = DateTime.Now;
            }
            else if ((DateTime.Now - _flipFlopTime).TotalMilliseconds >= ms)
            {
                value = value == a ? b : a;
                _flipFlopTime = DateTime.Now;
            }
        }
    }
}
