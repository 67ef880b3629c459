/*
 * Finds every non-abstract Effect with an EffectAttribute in the mod's assembly and makes one
 * instance of each, keyed by its code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PriroTia.Delegates.Effects
{
    public class EffectLoader
    {
        private readonly Dictionary<string, Effect> m_effects = new Dictionary<string, Effect>();

        public EffectLoader(PriroTiaMod mod, NetworkClient client)
        {
            // Scans only the assembly that holds EffectLoader, so an Effect subclass defined in
            // any other assembly is never found.
            var types = typeof(EffectLoader).Assembly.GetTypes()
                .Where(t => typeof(Effect).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<EffectAttribute>() != null);

            foreach (Type type in types)
            {
                try
                {
                    // Each effect needs a public constructor taking (PriroTiaMod, NetworkClient).
                    // Activator.CreateInstance throws without one, and the catch below logs that
                    // type and skips it.
                    var effect = (Effect)Activator.CreateInstance(type, mod, client);
                    // When two effects share a code, the one created last replaces the earlier one
                    // with no warning, so only one of them can be requested.
                    m_effects[effect.Info.Code] = effect;
                }
                catch (Exception e)
                {
                    mod.Logger.LogError($"PriroTia could not create effect {type.Name}: {e}");
                }
            }
            mod.Logger.LogInfo($"Loaded {m_effects.Count} effects.");
        }

        public IReadOnlyDictionary<string, Effect> Effects => m_effects;

        public bool TryGet(string code, out Effect effect)
        {
            effect = null;
            // A null code returns false here instead of reaching Dictionary.TryGetValue, which
            // would throw on a null key.
            return code != null && m_effects.TryGetValue(code, out effect);
        }
    }
}
