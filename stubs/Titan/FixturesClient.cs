// Stand-in for the Titan console's hub and fixture clients: the console they talk to is another
// program that cannot be had here. FixturesClient reads the fixture library from the text file
// fixtures.txt next to the program (one fixture a line: manufacturer;model); TitanHubClient holds
// nothing, since 005 only creates it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Weltezo.Branolia.Titan
{
    public class TitanHubClient
    {
    }

    public class Fixture
    {
        private string manufacturer;
        private string model;

        public Fixture(string manufacturer, string model)
        {
            this.manufacturer = manufacturer;
            this.model = model;
        }

        public string Manufacturer
        {
            get { return manufacturer; }
        }

        public string Model
        {
            get { return model; }
        }
    }

    public class FixturesClient
    {
        private string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures.txt");

        /// <summary>
        /// The fixtures of the library file, read anew on each call; blank lines are skipped.
        /// </summary>
        public List<Fixture> Fixtures
        {
            get
            {
                List<Fixture> fixtures = new List<Fixture>();
                foreach (string line in File.ReadAllLines(libraryPath))
                {
                    if (line.Trim() == "")
                        continue;
                    string[] fields = line.Split(new char[] { ';' }, 2);
                    fixtures.Add(new Fixture(fields[0].Trim(), fields.Length > 1 ? fields[1].Trim() : ""));
                }
                return fixtures;
            }
        }

        /// <summary>
        /// Each manufacturer of the library once, sorted.
        /// </summary>
        public string[] GetFixtureManufacturers()
        {
            SortedSet<string> manufacturers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Fixture fixture in Fixtures)
                manufacturers.Add(fixture.Manufacturer);
            string[] result = new string[manufacturers.Count];
            manufacturers.CopyTo(result);
            return result;
        }
    }
}
