using System;
using System.Collections.Generic;

namespace Weltezo.ActiveFixture
{
    using AvoTalk;

    /// <summary>
    /// Contract a fixture host fulfils towards the console. Per-fixture lookups take a FixtureId,
    /// presumably one returned by GetMyFixtureIds.
    /// </summary>
    public interface IFido
    {

        /// <summary>
        /// Raised with the plain EventHandler signature, so subscribers get no fixture details from
        /// the event arguments.
        /// </summary>
        event EventHandler NewFixture;  // Event for triggering a fixture created

        // Send a notification we have successfully connected to the console
        void NotifyConsoleConnected();

        // Send a notification that we have DIS-connected from the console (disconnect)
        void NotifyConsoleDisconnected();

        // Get our Fixture Count
        ushort GetMyFixtureCount();

        // Get a list of Fixture IDs for our collection
        List<FixtureId> GetMyFixtureIds();

        // Get the name of a given Fixture
        string GetMyFixtureName(FixtureId FixtureID);

        // Get the current # of channels for a given Fixture
        ushort GetMyNumChannels(FixtureId FixtureID);

        // Get the DMX Universe for a Fixture
        ushort GetMyDmxUniverse(FixtureId FixtureID);

        // Get the DMX Address for a Fixture
        ushort GetMyDmxAddress(FixtureId FixtureID);

        //  Get a Swatch Item for a Device and a requested ID
        string GetMyActiveFixtureSwatch(DeviceId deviceId, string RequestedID);

        //  Set DMX Address for FIXTURE
        ushort SetMyDmxAddress(FixtureId FixtureID, ushort DMXAddress);

        // Return the Personality for a given FixtureID
        string GetMyPersonality(FixtureId FixtureID);

        // REQUEST a Swatch for a Device given the Swatch ID
        void RequestActiveFixtureSwatch(DeviceId Device, string SwatchID);
    }
}
