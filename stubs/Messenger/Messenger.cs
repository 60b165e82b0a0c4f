// Replacement for the outside messenger script (a static table of named messages and their
// listeners) that src/MessengerHelper cleans up on a Single scene load. Only Cleanup is called.
using System;
using System.Collections.Generic;

public static class Messenger
{
    static readonly Dictionary<string, Delegate> eventTable = new Dictionary<string, Delegate>();

    public static void Cleanup()
    {
        eventTable.Clear();
    }
}
