/*
 * Makes entry ids from the first eight hex digits of a new GUID, retrying up to 100 times while
 * the id is already in existingIds.
 */
namespace MiniAgent.Sessions;

using System;
using System.Collections.Generic;

/// <summary>
/// Generates short, unique identifiers for session entries.
/// </summary>
public static class SessionEntryId
{
    private const int IdLength = 8;
    private const int MaxAttempts = 100;

    public static string Next(ICollection<string>? existingIds)
    {
        for (var i = 0; i < MaxAttempts; i++)
        {
            var id = Guid.NewGuid().ToString("N")[..IdLength];
            if (existingIds is null || !existingIds.Contains(id))
            {
                return id;
            }
        }

        // After 100 collisions it returns a full 32-digit GUID, which is not checked against
        // existingIds.
        return Guid.NewGuid().ToString("N");
    }
}
