/*
 * Checks that AlsanorGameBus delivers raised spawn and input events to subscribers with the same
 * arguments, and that an exception thrown by a subscriber never reaches the code that raised the
 * event. The events are static, so each test removes its handlers in finally to keep them out of
 * later tests.
 */
using Alsanor.SDK;
using Life.DB;
using Life.Network;
using Mirror;
using UnityEngine;
using Xunit;

namespace BriveRio.Tests;

public class GameBusTests
{
    [Fact]
    public void RaisedEvents_ReachTheirSubscribers()
    {
        var player = new Player { steamId = 1 };
        var character = new Characters { Firstname = "Ana" };
        (Player, Characters) spawned = default;
        (Player, KeyCode, bool) input = default;
        // The handler drops the connection argument, which is raised as null below.
        Action<Player, NetworkConnection, Characters> onSpawn = (p, c, ch) => spawned = (p, ch);
        Action<Player, KeyCode, bool> onInput = (p, k, ui) => input = (p, k, ui);
        AlsanorGameBus.PlayerSpawn += onSpawn;
        AlsanorGameBus.PlayerInput += onInput;
        try
        {
            AlsanorGameBus.RaisePlayerSpawn(player, null, character);
            AlsanorGameBus.RaisePlayerInput(player, KeyCode.E, true);
            Assert.Equal((player, character), spawned);
            Assert.Equal((player, KeyCode.E, true), input);
        }
        finally
        {
            AlsanorGameBus.PlayerSpawn -= onSpawn;
            AlsanorGameBus.PlayerInput -= onInput;
        }
    }

    [Fact]
    public void ThrowingSubscriber_NeverReachesTheCaller()
    {
        // These handlers always throw, so this test passes only if neither Raise call lets the
        // exception out.
        Action<Player, NetworkConnection, Characters> onSpawn = (p, c, ch) => throw new InvalidOperationException();
        Action<Player, KeyCode, bool> onInput = (p, k, ui) => throw new InvalidOperationException();
        AlsanorGameBus.PlayerSpawn += onSpawn;
        AlsanorGameBus.PlayerInput += onInput;
        try
        {
            AlsanorGameBus.RaisePlayerSpawn(new Player(), null, null);
            AlsanorGameBus.RaisePlayerInput(new Player(), KeyCode.F1, false);
        }
        finally
        {
            AlsanorGameBus.PlayerSpawn -= onSpawn;
            AlsanorGameBus.PlayerInput -= onInput;
        }
    }
}
