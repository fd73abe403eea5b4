/*
 * Runs IscApp through Init, Run and Exit against a fake connector. It checks that a slot whose
 * charge point model is unknown writes its own error objects: CO 144 gets true and CO 145 gets the
 * text "Conf Charger".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IIscAppLoaderInterfaces;

namespace EChargeIIApp.Tests
{
    public class IscAppTests
    {
        [Fact]
        public void SlotWithConfigurationError_SendsItsOwnErrorObjects()
        {
            // Two slots: slot 1 unused, slot 2 a Mennekes (manufacturer 5) of an unknown model.
            var parameters = new Dictionary<uint, int> { [2] = 2, [57] = 5, [58] = 99 };
            var (connector, fake) = Fake<IIscAppConnector>.Create();
            // Number parameters are answered from the dictionary, with missing ones as 0, and
            // every IP parameter is loopback.
            fake.Returns[nameof(IIscAppConnector.GetNumberParameter)] = (Func<object[], object>)(args => parameters.GetValueOrDefault((uint)args[0]));
            fake.Returns[nameof(IIscAppConnector.GetIpParameter)] = IPAddress.Loopback;
            var app = new IscApp();

            app.Init(connector);
            app.Run();
            app.Exit();

            var written = fake.Calls.Where(c => c.Name == nameof(IIscAppConnector.WriteValue)).Select(c => ((uint)c.Args[0], c.Args[1])).ToList();
            Assert.Contains((144u, (object)true), written);
            Assert.Contains((145u, (object)"Conf Charger"), written);
        }
    }
}
