using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Modbus;
using Stubs;
using Xunit;

namespace AFDAU_Config_Tool.Tests
{
    /// <summary>Two linked serial ends made by socat.</summary>
    public sealed class PtyPair : IDisposable
    {
        public readonly string Tool;
        public readonly string Unit;
        readonly string dir;
        readonly Process socat;

        public PtyPair()
        {
            dir = Path.Combine(Path.GetTempPath(), "afdau-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Tool = Path.Combine(dir, "tool");
            Unit = Path.Combine(dir, "unit");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Tool} pty,raw,echo=0,link={Unit}");
            for (int i = 0; i < 100 && !(File.Exists(Tool) && File.Exists(Unit)); i++)
                Thread.Sleep(50);
        }

        /// <summary>A port on one end (the tool's unless named), set up as MainWindow sets it up, less the modem lines a pty lacks.</summary>
        public T Open<T>(string end = null) where T : SerialFrame, new()
        {
            T port = new T { PortName = end ?? Tool };
            port.DtrEnable = false;
            port.RtsEnable = false;
            port.Open();
            return port;
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>The stand-in unit on one end and a ModbusClient on the other; a second client that nothing answers.</summary>
    public sealed class UnitFixture : IDisposable
    {
        readonly PtyPair pair = new PtyPair();
        readonly PtyPair silent_pair = new PtyPair();
        public readonly AfdauUnit Unit;
        public readonly ModbusClient Modbus;
        public readonly ModbusClient Unanswered;

        public UnitFixture()
        {
            Unit = new AfdauUnit(pair.Unit);
            Modbus = pair.Open<ModbusClient>();
            Unanswered = silent_pair.Open<ModbusClient>();
        }

        public void Dispose()
        {
            Modbus.Close();
            Unanswered.Close();
            Unit.Dispose();
            pair.Dispose();
            silent_pair.Dispose();
        }
    }

    [CollectionDefinition("unit")]
    public class UnitCollection : ICollectionFixture<UnitFixture> { }
}
