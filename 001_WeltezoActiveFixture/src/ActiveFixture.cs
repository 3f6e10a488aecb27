/*
 * Holds the descriptive and DMX patch data for one fixture as plain read/write properties over
 * private fields, with only the fixture ID assigned at construction. No property validates or
 * derives anything, so every other value stays at its default (zero or null) until a caller sets
 * it.
 */
namespace Weltezo.ActiveFixture
{
    using AvoTalk;

    public class ActiveFixture
    {
        private FixtureId m_ID;
        private int m_DeskID;
        private string m_Name;
        private string m_Product;
        private string m_Manufacturer;
        /// <summary>
        /// Universe, address and channel count are stored as int, while IFido's matching accessors
        /// use ushort.
        /// </summary>
        private int m_DmxUniverse;
        private int m_DMXAddress;
        private int m_DmxChannels;
        /// <summary>
        /// Null until a caller assigns a personality.
        /// </summary>
        private ActivePersonality m_Personality;

        public FixtureId ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        public int DeskID
        {
            get { return m_DeskID; }
            set { m_DeskID = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Product
        {
            get { return m_Product; }
            set { m_Product = value; }
        }

        public string Manufacturer
        {
            get { return m_Manufacturer; }
            set { m_Manufacturer = value; }
        }

        public int DmxUniverse
        {
            get { return m_DmxUniverse; }
            set { m_DmxUniverse = value; }
        }

        public int DMXAddress
        {
            get { return m_DMXAddress; }
            set { m_DMXAddress = value; }
        }

        public int DmxChannels
        {
            get { return m_DmxChannels; }
            set { m_DmxChannels = value; }
        }

        public ActivePersonality Personality
        {
            get { return m_Personality; }
            set { m_Personality = value; }
        }

        //  We must have a valid Fixture ID to create an Active Fixture
        public ActiveFixture(FixtureId FixtureID)
        {
            // Assigns through the ID property, whose setter stores the value as given; later
            // assignments to ID can replace it.
            ID = FixtureID;
        }
    }
}
