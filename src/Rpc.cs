using System;

namespace TheGreatestMap
{
    // Every handler body is run under its own try/catch, and so is the Register call that wraps
    // it: a throw in there would otherwise propagate out of the enclosing method and take every
    // handler registered after it in the same method down with it.
    internal static class Rpc
    {
        // A failed registration is logged but deliberately not rethrown, so what is registered
        // already stays registered and the rest still get their turn.
        internal static void Register(ZRoutedRpc rpc, string name, Action<long> f)
        {
            // The handler handed to the game runs inside Run, so a throw in f is logged for that
            // message alone and the next message is still answered.
            Add(name, () => rpc.Register(name, (long sender) => Run(name, () => f(sender))));
        }

        internal static void Register<T>(ZRoutedRpc rpc, string name, Action<long, T> f)
        {
            Add(name, () => rpc.Register<T>(name, (long sender, T a) => Run(name, () => f(sender, a))));
        }

        internal static void Register<T, U>(ZRoutedRpc rpc, string name, Action<long, T, U> f)
        {
            Add(name, () => rpc.Register<T, U>(name, (long sender, T a, U b) => Run(name, () => f(sender, a, b))));
        }

        /// <summary>
        /// Catches every Exception, so one bad message never ends the handler for later ones.
        /// </summary>
        private static void Run(string name, Action body)
        {
            try { body(); }
            catch (Exception ex)
            {
                // The full exception with its stack is logged here, while a registration failure
                // logs only the message.
                TheGreatestMapMod.Log.LogError($"[TheGreatestMap] {name} failed: {ex}");
            }
        }

        private static void Add(string name, Action register)
        {
            try { register(); }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogError(
                    "[TheGreatestMap] Could not register " + name + ", so nothing will answer it: " + ex.Message);
            }
        }
    }
}
