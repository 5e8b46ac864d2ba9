/*
 * Removes from a BindingList every element that matches a predicate, changing the list in place.
 */
using System;
using System.ComponentModel;

namespace Calvarex.UI
{
    public static class BindingListExtensions
    {
        public static void RemoveAll<T>(this BindingList<T> list, Func<T, Boolean> predicate)
        {
            // Walking backwards keeps the indices not yet visited valid after each RemoveAt shifts
            // later items down.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if ( predicate(list[i]) )
                {
                    list.RemoveAt(i);
                }
            }
        }
    }
}
