/*
 * Holds a fixture personality as an XmlDocument and extends it in memory. LoadXml or LoadXmlString
 * must run first, because SaveXml and every Add method use PersonalityData. Adding a bank or
 * object folder creates two things: a Function under the parent Attribute and an empty Condition
 * under the child Attribute. Later clip and object calls add their own Functions and append their
 * sequential IDs to that Condition's comma-separated ID list. The two ID counters belong to the
 * instance, so IDs rise across all banks and folders rather than per bank.
 */
using System;
using System.Xml;

namespace Weltezo.ActiveFixture
{
    public class ActivePersonality
    {
        /// <summary>
        /// Within this class, only the constructor writes this flag, setting it to false.
        /// </summary>
        private bool m_ValidPersonality;
        public bool ValidPersonality
        {
            get 
            {
                return m_ValidPersonality;
            }
            set
            {
                m_ValidPersonality = value;
            }
        }

        private String m_DeviceName;
        public String DeviceName
        {
            get 
            {
                return m_DeviceName;
            }
            set
            {
                m_DeviceName = value;
            }
        }

        private String m_FixtureName;
        public String FixtureName
        {
            get 
            {
                return m_FixtureName;
            }
            set
            {
                m_FixtureName = value;
            }
        }

        private String m_ShortName;
        public String ShortName
        {
            get
            {
                return m_ShortName;
            }
            set
            {
                m_ShortName = value;
            }
        }

        /// <summary>
        /// Null until LoadXml or LoadXmlString runs, and null again after ClearPersonality.
        /// </summary>
        private XmlDocument PersonalityData;
        /// <summary>
        /// Both counters start at 1 and only ever increase. Only a new instance resets them;
        /// reloading the XML does not.
        /// </summary>
        private int nextClipId = 1;
        private int nextObjectId = 1;

        public ActivePersonality()
        {
            ValidPersonality = false;
            // Names start empty rather than null.
            this.DeviceName = "";
            this.ShortName = "";
            this.FixtureName = "";
        }

        ~ActivePersonality()
        {

        }

        public String SaveXml()
        {
            // OuterXml serializes the whole document, including every Function and Condition added
            // since it was loaded.
            return PersonalityData.OuterXml;
        }

        public void ClearPersonality()
        {
            // The counters are not reset, so IDs continue from where they stopped after the next
            // load.
            PersonalityData = null;
        }

        public void LoadXml(String fileName)
        {
            // A new document replaces the previous one and discards its additions; Load reads from
            // a file path or URI.
            PersonalityData = new XmlDocument();
            PersonalityData.Load(fileName);
        }

        public void LoadXmlString(String xmlPersonality)
        {
            PersonalityData = new XmlDocument();
            PersonalityData.LoadXml(xmlPersonality);
        }

        internal void AddBankToPersonality(byte id, byte minDmx, byte maxDmx, string name, bool hasSwatch)
        {
            // Every Attribute element must carry an ID attribute, because GetNamedItem("ID").Value
            // is dereferenced for each one.
            XmlNodeList attributeList = PersonalityData.SelectNodes("/Fixture/Control/Attribute");

            XmlNode functionNode;
			XmlAttribute functionAttribute;
            XmlNode conditionNode;
            XmlAttribute conditionAttribute;

            foreach (XmlNode attributeNode in attributeList)
            {
                   if (attributeNode.Attributes.GetNamedItem("ID").Value.Equals("Bank"))
                   {
                       functionNode = PersonalityData.CreateElement("Function");

                       functionAttribute = PersonalityData.CreateAttribute("ID");
                       // IDs are one-based: id 0 gives "1". The byte is promoted to int, so id 255
                       // gives "256".
                       functionAttribute.Value = (id+1).ToString();
                       functionNode.Attributes.Append(functionAttribute);

                       functionAttribute = PersonalityData.CreateAttribute("Name");
                       functionAttribute.Value = name;
                       functionNode.Attributes.Append(functionAttribute);

                       functionAttribute = PersonalityData.CreateAttribute("Display");
                       functionAttribute.Value = "'" + name + "'";
                       functionNode.Attributes.Append(functionAttribute);

                       functionAttribute = PersonalityData.CreateAttribute("Dmx");
                       // The DMX range is written as "min~max"; for example, 0 and 15 give "0~15".
                       functionAttribute.Value = minDmx + "~" + maxDmx;
                       functionNode.Attributes.Append(functionAttribute);

					   functionAttribute = PersonalityData.CreateAttribute("Update");
					   functionAttribute.Value = "Clip";
					   functionNode.Attributes.Append(functionAttribute);

					   // When present, Swatch uses the same one-based number as the Function ID.
					   if (hasSwatch)
					   {
						   functionAttribute = PersonalityData.CreateAttribute("Swatch");
						   functionAttribute.Value = (id + 1).ToString();
						   functionNode.Attributes.Append(functionAttribute);
					   }

                       attributeNode.AppendChild(functionNode);
                   }
                   else if (attributeNode.Attributes.GetNamedItem("ID").Value.Equals("Clip"))
                   {
                       // Adds a Condition under the Clip attribute, named by the bank number and
                       // with an empty ID list; AddClipToPersonality later finds it by Name and
                       // fills in the ID list.
                       conditionNode = PersonalityData.CreateElement("Condition");

                       conditionAttribute = PersonalityData.CreateAttribute("Name");
                       conditionAttribute.Value = (id + 1).ToString();
                       conditionNode.Attributes.Append(conditionAttribute);

                       conditionAttribute = PersonalityData.CreateAttribute("ID");
                       conditionAttribute.Value = "";
                       conditionNode.Attributes.Append(conditionAttribute);

                       conditionAttribute = PersonalityData.CreateAttribute("If");
                       // For id 0 this gives "'Bank'==1", tying the clip list to the bank selected
                       // by number.
                       conditionAttribute.Value = "'Bank'==" + (id + 1);
                       conditionNode.Attributes.Append(conditionAttribute);

                       attributeNode.AppendChild(conditionNode);
                   }
            }
        }

        /// <summary>
        /// Mirrors AddBankToPersonality for object folders: a Function with Update "Object" goes
        /// under ObjectFolder, and a Condition with If "'ObjectFolder'==n" goes under Object.
        /// </summary>
        internal void AddObjectFolderToPersonality(byte id, byte minDmx, byte maxDmx, string name, bool hasSwatch)
        {
            XmlNodeList attributeList = PersonalityData.SelectNodes("/Fixture/Control/Attribute");

            XmlNode functionNode;
            XmlAttribute functionAttribute;
            XmlNode conditionNode;
            XmlAttribute conditionAttribute;

            foreach (XmlNode attributeNode in attributeList)
            {
                if (attributeNode.Attributes.GetNamedItem("ID").Value.Equals("ObjectFolder"))
                {
                    functionNode = PersonalityData.CreateElement("Function");

                    functionAttribute = PersonalityData.CreateAttribute("ID");
                    functionAttribute.Value = (id + 1).ToString();
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Name");
                    functionAttribute.Value = name;
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Display");
                    functionAttribute.Value = "'" + name + "'";
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Dmx");
                    functionAttribute.Value = minDmx + "~" + maxDmx;
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Update");
                    functionAttribute.Value = "Object";
                    functionNode.Attributes.Append(functionAttribute);

                    if (hasSwatch)
                    {
                        functionAttribute = PersonalityData.CreateAttribute("Swatch");
                        functionAttribute.Value = (id + 1).ToString();
                        functionNode.Attributes.Append(functionAttribute);
                    }

                    attributeNode.AppendChild(functionNode);
                }
                else if (attributeNode.Attributes.GetNamedItem("ID").Value.Equals("Object"))
                {
                    conditionNode = PersonalityData.CreateElement("Condition");

                    conditionAttribute = PersonalityData.CreateAttribute("Name");
                    // This Name is built from the same "obj" expression that
                    // AddObjectToPersonality uses to find the condition, so the two expressions
                    // must stay in step.
                    conditionAttribute.Value = ("obj"+id+1).ToString();
                    conditionNode.Attributes.Append(conditionAttribute);

                    conditionAttribute = PersonalityData.CreateAttribute("ID");
                    conditionAttribute.Value = "";
                    conditionNode.Attributes.Append(conditionAttribute);

                    conditionAttribute = PersonalityData.CreateAttribute("If");
                    conditionAttribute.Value = "'ObjectFolder'==" + (id + 1);
                    conditionNode.Attributes.Append(conditionAttribute);

                    attributeNode.AppendChild(conditionNode);
                }
            }
        }

        /// <summary>
        /// The clip's Function ID comes from nextClipId, not from id; id and bankId only shape the
        /// Swatch value.
        /// </summary>
        internal void AddClipToPersonality(byte id, byte bankId, byte minDmx, byte maxDmx, string name)
        {
            // Only the first Clip attribute receives the Function. If there is none, no Function
            // is added, but the condition is still updated and the counter still advances.
            XmlNode clipNode = PersonalityData.SelectSingleNode("/Fixture/Control/Attribute[@ID='Clip']");
            if (clipNode != null)
            {
                XmlNode functionNode = PersonalityData.CreateElement("Function");

                XmlAttribute functionAttribute = PersonalityData.CreateAttribute("ID");
                functionAttribute.Value = nextClipId.ToString();
                functionNode.Attributes.Append(functionAttribute);

                functionAttribute = PersonalityData.CreateAttribute("Name");
                functionAttribute.Value = name;
                functionNode.Attributes.Append(functionAttribute);

                functionAttribute = PersonalityData.CreateAttribute("Display");
                functionAttribute.Value = "'" + name + "'";
                functionNode.Attributes.Append(functionAttribute);

                functionAttribute = PersonalityData.CreateAttribute("Dmx");
                functionAttribute.Value = minDmx + "~" + maxDmx;
                functionNode.Attributes.Append(functionAttribute);

                functionAttribute = PersonalityData.CreateAttribute("Swatch");
                // Both parts are one-based: bankId 0 and id 2 give "1-3".
                functionAttribute.Value = (bankId + 1) + "-" + (id + 1).ToString();
                functionNode.Attributes.Append(functionAttribute);

                clipNode.AppendChild(functionNode);
            }

            // Looks for the first Condition, under any Attribute, whose Name is the bank number.
            // The bank must therefore be added before its clips; otherwise the clip ID is not
            // recorded.
            XmlNode bankNode = PersonalityData.SelectSingleNode("/Fixture/Control/Attribute/Condition[@Name='" + (bankId + 1).ToString() + "']");
            if(bankNode != null)
            {
                // Starting from the empty list set by AddBankToPersonality, the first clip writes
                // "1" and the next makes it "1,2".
                if(String.IsNullOrEmpty(bankNode.Attributes.GetNamedItem("ID").Value))
                {
                    bankNode.Attributes.GetNamedItem("ID").Value = bankNode.Attributes.GetNamedItem("ID").Value + nextClipId;
                }
                else
                {
                    bankNode.Attributes.GetNamedItem("ID").Value = bankNode.Attributes.GetNamedItem("ID").Value + "," + nextClipId;
                }
            }

            // Advances even when nothing was added, so IDs can skip numbers.
            nextClipId++;
        }

        internal void AddObjectToPersonality(byte id, byte bankId, byte minDmx, byte maxDmx, string name)
        {
            // Unlike the clip method, this appends a Function to every Object attribute, and all
            // of them get the same nextObjectId.
            XmlNodeList attributes = PersonalityData.SelectNodes("/Fixture/Control/Attribute");
            foreach (XmlNode attribute in attributes)
            {
                if (attribute.Attributes.GetNamedItem("ID").Value.Equals("Object"))
                {
                    XmlNode functionNode = PersonalityData.CreateElement("Function");

                    XmlAttribute functionAttribute = PersonalityData.CreateAttribute("ID");
                    functionAttribute.Value = nextObjectId.ToString();
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Name");
                    functionAttribute.Value = name;
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Display");
                    functionAttribute.Value = "'" + name + "'";
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Dmx");
                    functionAttribute.Value = minDmx + "~" + maxDmx;
                    functionNode.Attributes.Append(functionAttribute);

                    functionAttribute = PersonalityData.CreateAttribute("Swatch");
                    // The parentheses make this arithmetic: bankId 0 and id 4 give "obj1-5".
                    functionAttribute.Value = "obj" + (bankId + 1) + "-" + (id + 1).ToString();
                    functionNode.Attributes.Append(functionAttribute);

                    attribute.AppendChild(functionNode);
                }
            }

            // Scans every Condition, so each one needs a Name attribute. Each match gets
            // nextObjectId appended, using the same comma rule as clips.
            attributes = PersonalityData.SelectNodes("/Fixture/Control/Attribute/Condition");
            foreach(XmlNode attribute in attributes)
            {
                if (attribute.Attributes.GetNamedItem("Name").Value.Equals(("obj" + bankId + 1).ToString()))
                {
                    if(String.IsNullOrEmpty(attribute.Attributes.GetNamedItem("ID").Value))
                    {
                        attribute.Attributes.GetNamedItem("ID").Value = attribute.Attributes.GetNamedItem("ID").Value + nextObjectId;
                    }
                    else
                    {
                        attribute.Attributes.GetNamedItem("ID").Value = attribute.Attributes.GetNamedItem("ID").Value + "," + nextObjectId;
                    }
                }
            }

            // Advances once per call, however many nodes were touched.
            nextObjectId++;
        }
    }
}
