/*
 * Tests the shadow-copy layer of RenriRio against real files, both in the test output folder and
 * in fresh temporary folders. Helpers make a unique empty folder, or one that holds copies of two
 * component DLLs taken from the output folder. The tests pass these folders as the local and
 * shadow paths. They check the argument checks of GatewayAccess, the component entries reported by
 * AssemblyShadowHandler, and Crc16 results.
 */
using System;
using System.IO;
using System.Text;
using GatewayClientUtilities;
using RenriRio;
using WAIASEventBusFoundation;
using Xunit;

namespace RenriRio.Tests
{
    public class ShadowTests
    {
        /// <summary>
        /// Output folder of the test run, which must hold WAIASEventBusFoundation.dll, RenriRio.dll
        /// and a components subfolder.
        /// </summary>
        public static readonly String Bin = AppDomain.CurrentDomain.BaseDirectory;
        public const String CustAssemblyID = "0F4E7A21-93C6-4B58-8D2A-C51B60E9D7A3";

        public static String NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder
            // name.
            String path = Path.Combine(Path.GetTempPath(), "renririo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static String WithComponents()
        {
            String path = NewFolder();
            File.Copy(Path.Combine(Bin, "WAIASEventBusFoundation.dll"), Path.Combine(path, "WAIASEventBusFoundation.dll"));
            File.Copy(Path.Combine(Bin, "components", "WAIASCustomEventFoundation.dll"), Path.Combine(path, "WAIASCustomEventFoundation.dll"));
            return path;
        }

        [Fact]
        public void CreatingAClientChecksThePathsAndCreatesTheShadowFolder()
        {
            String shadow = Path.Combine(NewFolder(), "shadow");
            // The second path does not exist, so construction is expected to fail with the
            // local-path message.
            Exception missing = Assert.ThrowsAny<Exception>(() => new GatewayAccess(Bin, Path.Combine(shadow, "nowhere"), shadow));
            Assert.Equal("Local assembly path is required", missing.Message);
            // A new empty folder lacks WAIASSCAInspector.dll, so passing it first must fail.
            Exception noinspector = Assert.ThrowsAny<Exception>(() => new GatewayAccess(NewFolder(), Bin, shadow));
            Assert.Equal("WAIASSCAInspector.dll is missing.", noinspector.Message);
            new GatewayAccess(Bin, NewFolder(), shadow);
            Assert.True(Directory.Exists(shadow));
        }

        [Fact]
        public void CheckComponentsReadsTheUIDsOfTheLocalAndShadowCopies()
        {
            AssemblyShadowHandler handler = new AssemblyShadowHandler(Bin, WithComponents(), WithComponents());
            Assert.True(handler.CheckComponents());
            ShadowedComponentEntry[] found = handler.GetResults();
            // Two DLLs in each of the two folders give four entries, two of them marked Local.
            Assert.Equal(4, found.Length);
            foreach (ShadowedComponentEntry entry in found)
            {
                Assert.Equal(entry.Name == "WAIASEventBusFoundation.dll" ? GenericEventMessageType.SystemUniqueID : CustAssemblyID, entry.UID);
                Assert.True(File.Exists(entry.ItemPath));
            }
            Assert.Equal(2, Array.FindAll(found, entry => entry.Local).Length);
            Assert.Equal(2, Array.FindAll(found, entry => entry.Name == "WAIASCustomEventFoundation.dll").Length);

            // With empty folders, GetResults is expected to return null rather than an empty
            // array.
            handler = new AssemblyShadowHandler(Bin, NewFolder(), NewFolder());
            handler.CheckComponents();
            Assert.Null(handler.GetResults());
        }

        [Fact]
        public void Crc16IsArcAndGivesTheSameOverBlocks()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0xBB3D is the standard CRC-16/ARC check value for "123456789".
            Assert.Equal(0xBB3D, new Crc16().ComputeChecksumFirst(check, check.Length));

            byte[] data = File.ReadAllBytes(Path.Combine(Bin, "RenriRio.dll"));
            Crc16 crc = new Crc16();
            int sum = crc.ComputeChecksumFirst(data, 1000);
            // For a 2500-byte file, the blocks after the first have lengths 1000 and 500.
            for (int offset = 1000; offset < data.Length; offset += 1000)
            {
                sum = crc.ComputeChecksumNext(sum, data, Math.Min(1000, data.Length - offset));
            }
            Assert.Equal(new Crc16().ComputeChecksumFirst(data, data.Length), sum);
        }
    }
}
