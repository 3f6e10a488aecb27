using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UsbExpertConsole.Test
{
    /// <summary>
    /// The kinds of panel event a test vector step can wait for.
    /// </summary>
    public enum VectorEvent
    {
        Key,
        Fader,
        Wheel,
        Roller,
    }

    /// <summary>
    /// One step of a test vector file. The file is plain text, one step per line:
    ///   event panel item value timeout name
    /// event is Key, Fader, Wheel or Roller; panel, item and value are the PanelId, ItemId and
    /// Value the event must carry; timeout is in milliseconds; name (the rest of the line) is
    /// shown in the results. Blank lines and lines starting with '#' are skipped.
    /// </summary>
    public class VectorStep
    {
        public VectorEvent Event { get; set; }

        public int PanelId { get; set; }

        public int ItemId { get; set; }

        public int Value { get; set; }

        public int Timeout { get; set; }

        public string ItemName { get; set; }

        public bool Matches(VectorEvent kind, int panelId, int itemId, int value)
        {
            return kind == Event && panelId == PanelId && itemId == ItemId && value == Value;
        }

        public static List<VectorStep> Load(string fileName)
        {
            List<VectorStep> steps = new List<VectorStep>();
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(fileName))
            {
                lineNumber++;
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }

                string[] fields = text.Split(new char[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries);
                VectorEvent kind;
                int[] numbers = new int[4];
                if (fields.Length < 5 || !Enum.TryParse(fields[0], true, out kind)
                    || !Enumerable.Range(0, 4).All(i => int.TryParse(fields[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i])))
                {
                    throw new FormatException(string.Format("{0} line {1}: expected 'event panel item value timeout [name]'", fileName, lineNumber));
                }

                steps.Add(new VectorStep
                {
                    Event = kind,
                    PanelId = numbers[0],
                    ItemId = numbers[1],
                    Value = numbers[2],
                    Timeout = numbers[3],
                    ItemName = fields.Length > 5 ? fields[5].Trim() : string.Empty,
                });
            }

            return steps;
        }
    }
}
