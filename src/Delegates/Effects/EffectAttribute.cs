/*
 * Names an effect's code and, for a timed effect, its duration and the codes it cannot run beside.
 * [Effect("code")] is instant; [Effect("code", 30f, true)] is timed and conflicts with itself;
 * [Effect("code", 30f, "a", "b")] is timed and conflicts with the codes listed.
 */
using System;

namespace PriroTia.Delegates.Effects
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class EffectAttribute : Attribute
    {
        public string Code { get; }
        public float Duration { get; }
        public string[] Conflicts { get; }

        public bool IsTimed => Duration > 0f;

        public EffectAttribute(string code) : this(code, 0f) { }

        public EffectAttribute(string code, float seconds, bool conflictsWithSelf)
            : this(code, seconds, conflictsWithSelf ? new[] { code } : Array.Empty<string>()) { }

        public EffectAttribute(string code, float seconds, params string[] conflicts)
        {
            Code = code;
            Duration = seconds;
            Conflicts = conflicts ?? Array.Empty<string>();
        }
    }
}
