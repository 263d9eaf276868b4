/*
 * Holds one pending server address for a later connect and raises Requested with it, ignoring
 * blank addresses; Clear drops the address.
 */
using System;

namespace IxteBex.Core;

public static class PendingConnect
{
    public static string? ServerAddress { get; private set; }
    public static event Action<string>? Requested;

    public static void Request(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        ServerAddress = address;
        Requested?.Invoke(address);
    }

    public static void Clear() => ServerAddress = null;
}
