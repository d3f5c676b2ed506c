/*
 * Provides a chaining helper that runs an action on any value, then returns that value.
 */
using System;

namespace GalteRo.App
{
    static class UiExt
    {
        public static T Also<T>(this T value, Action<T> act)
        {
            act(value);
            // The same value comes back, so further calls can chain.
            return value;
        }
    }
}
