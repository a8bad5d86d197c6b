/*
 * A client of a dedicated server: a client world and a server world joined only through the
 * network stand-in, which carries the mod's own link packages. The server holds the wiring; the
 * client holds the models and the monitor's powered flag.
 */
using System;
using UnityEngine;
using Xunit;

namespace ZombieCam.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it. Each test therefore
    /// gets its own pair of worlds and connections.
    /// </summary>
    public sealed class NetworkTests : IDisposable
    {
        private static readonly Vector3i SensorPosition = new Vector3i(0, 2, 0);
        private static readonly Vector3i MonitorPosition = new Vector3i(0, 1, 0);
        /// <summary>
        /// Only the client world is created with remote set. The server world is a plain World that
        /// holds the wiring.
        /// </summary>
        private readonly World client = Game.NewWorld(remote: true);
        private readonly World server = new World();
        private readonly TileEntityPoweredTrigger serverSensor;
        private readonly TileEntityPowered serverMonitor;

        public NetworkTests()
        {
            // The server connection is flagged IsServer and given the server world. The client
            // connection reaches it only through Server. Only the client connection is installed
            // as the singleton Instance, so code that asks for ConnectionManager.Instance sees the
            // client side.
            ConnectionManager serverConnection = new GameObject("server").AddComponent<ConnectionManager>();
            serverConnection.IsServer = true;
            serverConnection.World = server;
            ConnectionManager clientConnection = new GameObject("client").AddComponent<ConnectionManager>();
            clientConnection.World = client;
            clientConnection.Server = serverConnection;
            SingletonMonoBehaviour<ConnectionManager>.Instance = clientConnection;

            // The sensor is placed in both worlds at the same position. The monitor exists only on
            // the server, and each test wires it there.
            serverSensor = Game.PlaceSensor(server, SensorPosition);
            // The monitor is built by hand. Its PowerItem and tile entity point at each other, and
            // it is registered in server.TileEntities so lookups by position find it.
            PowerItem monitorItem = new PowerItem { Position = MonitorPosition };
            serverMonitor = new TileEntityPowered { PowerItem = monitorItem };
            monitorItem.TileEntity = serverMonitor;
            server.TileEntities[MonitorPosition] = serverMonitor;
            Game.PlaceSensor(client, SensorPosition);
        }

        public void Dispose()
        {
            // The singleton is cleared so a later test does not start with this test's client
            // connection.
            SingletonMonoBehaviour<ConnectionManager>.Instance = null;
        }

        /// <summary>
        /// Before any step the client has no answer yet, so the screen shows no-signal. After one
        /// second the server's wiring has arrived, so it shows black. Setting the powered flag on
        /// the client's own tile entity then gives feed.
        /// </summary>
        [Fact]
        public void ClientScreen_ShowsNoSignalUntilTheServerAnswers_ThenFollowsTheMonitorsPower()
        {
            Game.Wire(serverSensor, serverMonitor);
            Screen screen = Game.PlaceScreen(client, MonitorPosition);
            Assert.Equal("no-signal", screen.Shows);

            Game.Step(1f);
            Assert.Equal("black", screen.Shows);

            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.Equal("feed", screen.Shows);
        }

        [Fact]
        public void ClientScreen_WithNoDeviceLinked_StaysNoSignalAndIsNoLongerPending()
        {
            // Nothing is wired on the server. Before an answer, activation fails with the
            // link-pending tooltip. After two seconds the answer says nothing is linked, so the
            // screen stays no-signal and the tooltip becomes no-device.
            Screen screen = Game.PlaceScreen(client, MonitorPosition);
            EntityPlayerLocal player = Game.NewPlayer();
            Assert.False(Game.Activate(client, screen, "zombiecamCmdOptions", player));
            Assert.Equal(Localization.Get("zombiecamLinkPending"), player.LastTooltip);

            Game.Step(2f);
            Assert.Equal("no-signal", screen.Shows);
            Assert.False(Game.Activate(client, screen, "zombiecamCmdOptions", player));
            Assert.Equal(Localization.Get("zombiecamNoDeviceLinked"), player.LastTooltip);
        }

        [Fact]
        public void ServerRetriggersAnAlwaysSensorReloadedUntriggered_WhenAClientAsks()
        {
            // The sensor is set to Always but starts untriggered. Placing a client screen sends a
            // request, and a quarter-second step is enough for the server to trigger the sensor.
            Game.Wire(serverSensor, serverMonitor);
            ((PowerTrigger)serverSensor.PowerItem).TriggerPowerDuration = PowerTrigger.TriggerPowerDurationTypes.Always;
            Game.PlaceScreen(client, MonitorPosition);
            Assert.False(serverSensor.IsTriggered);
            Game.Step(0.25f);
            Assert.True(serverSensor.IsTriggered);
        }

        /// <summary>
        /// Once the answer has arrived, the options window binds to the client world's own tile
        /// entity at the sensor position, not the server's.
        /// </summary>
        [Fact]
        public void SensorOptions_OpenFromAClientScreenOnceTheAnswerIsThere()
        {
            Game.Wire(serverSensor, serverMonitor);
            Screen screen = Game.PlaceScreen(client, MonitorPosition);
            EntityPlayerLocal player = Game.NewPlayer();
            Game.Step(0.25f);
            Assert.True(Game.Activate(client, screen, "zombiecamCmdOptions", player));
            XUiWindowGroup group = (XUiWindowGroup)player.PlayerUI.windowManager.GetWindow("zombiecamoptions");
            Assert.Same(client.GetTileEntity(SensorPosition), ((XUiC_PowerTriggerWindowGroup)group.Controller).TileEntity);
        }
    }
}
