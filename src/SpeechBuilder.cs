/*
 * Turns an XML audio asset document, optionally run through an XSL transform first, into a binary
 * speech lookup file and optional name-to-hash text lists. A voice Tag under both a Pack and a
 * Bank names a voice. The Wave elements under that Tag's parent become its contexts, keyed by the
 * wave name before the last underscore, with the number after it as the variation. Run validates
 * these waves before parsing, so parsing can assume readable variation numbers. Parsing fills
 * shared voice, context and string-table state. The serializers then write tables in an order
 * where each table records offsets a later one writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;
using audAssetPostBuilderCommon;
using rage.ToolLib.Writer;
using rage.Compiler;
using rage.ToolLib;
using audAssetBuilderCommon;
using Hash = audAssetBuilderCommon.Hash;

namespace audSpeechBuilder
{
    /// <summary>
    /// One variationData byte for a wave, kept with the wave's variation number so serialization
    /// can order the bytes by that number.
    /// </summary>
    public class VariationDataEntry
    {
        public byte Data { get; set; }
        public byte Number { get; set; }
    }

    /// <summary>
    /// One voice, merged across every bank it appears in; ContextOffsetBytes is set while the
    /// context table is written and read when the voice table is written.
    /// </summary>
    public class VoiceEntry
    {
        public UInt32 NameHash { get; set; }
        public byte PainHash { get; set; }
        public UInt32 ContextOffsetBytes { get; set; }
        public List<VoiceContextEntry> Contexts { get; set; }
    }

    /// <summary>
    /// One context of a voice, created by the first wave with that context name;
    /// VariationDataOffsetBytes is set while writing variation data.
    /// </summary>
    public class VoiceContextEntry
    {
        public uint BankNameIndex { get; set; }
        public string BankName { get; set; }
        public int VariationDataOffsetBytes { get; set; }
        public uint NameHash { get; set; }
        public byte ContextData { get; set; }
        public List<VariationDataEntry> VariationData { get; set; }
        /// <summary>
        /// Counts every built wave of the context, including waves without variation data.
        /// </summary>
        public byte NumVariations = 0;
    }

    public class SpeechBuilder : PostBuildBase
    {
        /// <summary>
        /// Context name to hash across all voices, written to the third output file when one is
        /// given.
        /// </summary>
        private readonly Dictionary<string, uint> m_contextLookup;
        /// <summary>
        /// Voices in order of first appearance; variation data and context offsets are written in
        /// this order.
        /// </summary>
        private readonly List<VoiceEntry> m_speechEntries;
        private readonly IStringTable m_stringTable;
        /// <summary>
        /// Voice name to hash, written to the second output file when one is given.
        /// </summary>
        private readonly Dictionary<string, uint> m_voiceLookup;
        private XDocument m_doc;
        /// <summary>
        /// Sum of contexts over all voices, so a context name used by two voices counts twice; it
        /// prefixes the context table.
        /// </summary>
        private uint m_totalNumberOfContexts;
        /// <summary>
        /// Number of waves that found a variationData value; it prefixes the variation data block.
        /// </summary>
        private uint m_totalNumberVariationElements;

        public SpeechBuilder(string[] args) : base(args)
        {
            // Only the first input file is read.
            m_doc = XDocument.Load(InputFiles[0]);
            m_voiceLookup = new Dictionary<string, uint>();
            m_contextLookup = new Dictionary<string, uint>();
            m_speechEntries = new List<VoiceEntry>();
            m_totalNumberOfContexts = 0;
            m_totalNumberVariationElements = 0;
            m_stringTable = new StringTable();
        }

        public override void Run()
        {
            // Validation runs after the transform and before parsing, so every bad wave name is
            // printed with its bank instead of parsing stopping at the first one.
            PerformXsl();
            if (!ErrorCheckAllNodes())
            {
                throw new Exception("Errors detected in one or more speech nodes.");
            }

            ParseNodes();
            WriteLookupTables();


            // The binary always goes to OutputFiles[0]; the text lookup files are written only
            // when extra paths are given.
            if (OutputFiles.Count >= 2)
            {
                WriteLookupFile(m_voiceLookup, OutputFiles[1]);
            }

            if (OutputFiles.Count >= 3)
            {
                WriteLookupFile(m_contextLookup, OutputFiles[2]);
            }
        }

        private void PerformXsl()
        {
            // With no XSL file the loaded document is used as is; otherwise the transformed text
            // is reparsed and replaces m_doc for all later steps.
            if (!string.IsNullOrEmpty(XSLFile))
            {
                var xslt = new XslCompiledTransform();
                var sb = new StringBuilder();
                var output = new StringWriter(sb);
                xslt.Load(XSLFile);
                xslt.Transform(m_doc.CreateReader(), null, output);
                m_doc = XDocument.Load(new StringReader(sb.ToString()));
            }
        }

        private bool ErrorCheckAllNodes()
        {
            bool checkSucceeded = true;
            // Same selection as ParseNodes: Tags named voice in any letter case, each standing for
            // its parent element.
            IEnumerable<XElement> SpeechElements = (from tag in m_doc.Descendants("Tag")
                            where (string.Compare(tag.Attribute("name").Value, "voice", true) == 0)
                            select tag).ToList();
            foreach (XElement t in SpeechElements)
            {
                XElement pack = (from x in t.Ancestors("Pack") select x).FirstOrDefault();
                XElement bank = (from x in t.Ancestors("Bank") select x).FirstOrDefault();
                XElement voiceParent = t.Parent;
                // Voice tags without a Pack and Bank ancestor are not checked here; ParseNodes
                // only reports them.
                if ((bank != null) && (pack != null))
                {
                    // &= keeps the loop going after a failure, so all bad waves are reported in
                    // one run.
                    checkSucceeded &= ErrorCheckVoiceContext(pack.Attribute("name").Value + "\\" + bank.Attribute("name").Value, voiceParent);
                }

            }
            return checkSucceeded;            
        }

        /// <summary>
        /// Checks each Wave below the voice's parent, DoNotBuild waves included, for a byte value
        /// between the last underscore and the first dot. For greeting_03.wav the slice is 03 and
        /// parses as 3. greeting_300.wav overflows a byte, and a name with no dot gives a negative
        /// length. Both are caught, printed and counted as failures.
        /// </summary>
        private static bool ErrorCheckVoiceContext(string bankName, XElement parentNode)
        {
            bool checkSucceeded = true;
            IEnumerable<XElement> Waves = (from wave in parentNode.Descendants("Wave") select wave).ToList();
            foreach (XElement wave in Waves)
            {
                string waveName = wave.Attribute("name").Value;
                int lastUnderscore = waveName.LastIndexOf("_");
                try
                {
                    string variationNumber = waveName.Substring(lastUnderscore + 1, waveName.IndexOf('.') - lastUnderscore - 1);
                    Byte.Parse(variationNumber);
                }
                catch (System.Exception)
                {
                    Console.WriteLine("Invalid variation number for wave: " + waveName + " bank: " + bankName);
                    checkSucceeded = false;
                }
            }
            return checkSucceeded;
        }

        private void ParseNodes()
        {
            IEnumerable<XElement> SpeechElements = (from tag in m_doc.Descendants("Tag")
                            where (string.Compare(tag.Attribute("name").Value, "voice", true) == 0)
                            select tag).ToList();
            foreach (XElement t in SpeechElements)
            {
                XElement pack = (from x in t.Ancestors("Pack") select x).FirstOrDefault();
                XElement bank = (from x in t.Ancestors("Bank") select x).FirstOrDefault();
                XElement voiceParent = t.Parent;
                if ((bank != null) && (pack != null))
                {
                    //Load Voice into Lookup Table
                    string voiceName = t.Attribute("value").Value;
                    // The voice is identified by its name hash; the name map keeps the first entry
                    // for each name.
                    uint voiceNameHash = Hash.Generate(voiceName);
                    if (!m_voiceLookup.ContainsKey(voiceName))
                    {
                        m_voiceLookup.Add(voiceName, voiceNameHash);
                    }

                    // A voice tagged in several banks reuses one entry, so its contexts from all
                    // banks join one list.
                    VoiceEntry voiceEntry = (from se in m_speechEntries where se.NameHash == voiceNameHash select se).FirstOrDefault();
                    if (voiceEntry == null)
                    {
                        voiceEntry = new VoiceEntry();
                        voiceEntry.NameHash = voiceNameHash;

                        string painTag = "";
                        // The first Tag named pain, in any case, below the voice's parent is used;
                        // only the low byte of its hash is kept.
                        foreach (XElement tag in voiceParent.Descendants("Tag"))
                        {
                            if (string.Compare(tag.Attribute("name").Value, "pain", true) == 0)
                            {
                                painTag = tag.Attribute("value").Value;
                                break;
                            }
                        }
                        voiceEntry.PainHash = (byte)(Hash.Generate(painTag) & 0xff);


                        voiceEntry.Contexts = new List<VoiceContextEntry>();
                        m_speechEntries.Add(voiceEntry);
                    }
                    else
                    {
                        // A later bank for the same voice may omit the pain tag, but one whose low
                        // hash byte differs stops the build.
                        string painTag = "";
                        foreach (XElement tag in voiceParent.Descendants("Tag"))
                        {
                            if (string.Compare(tag.Attribute("name").Value, "pain", true) == 0)
                            {
                                painTag = tag.Attribute("value").Value;
                                break;
                            }
                        }
                        if (!painTag.Equals("") && (byte)(Hash.Generate(painTag) & 0xff) != voiceEntry.PainHash)
                        {
                            Console.WriteLine("Mismatched pain tags for voice {0}", voiceName);
                            throw new Exception("Mismatched pain tags for voice.");
                        }
                    }
                    // The bank is named pack\bank; for example, Pack A and Bank B give A\B.
                    AddVoiceContext(pack.Attribute("name").Value + "\\" + bank.Attribute("name").Value, voiceParent, voiceEntry.Contexts);
                }
                else
                {
                    // Voice tags without both a Pack and a Bank ancestor add nothing to the
                    // output.
                    Console.WriteLine("Ignoring voice tag {0}", t.Attribute("value").Value);
                }
            }
        }

        /// <summary>
        /// Adds a context for each distinct wave-name prefix below parentNode, and a variation for
        /// each built wave. greeting_01.wav and greeting_03.wav share the context greeting, with
        /// NumVariations 2.
        /// </summary>
        private void AddVoiceContext(string bankName, XElement parentNode, List<VoiceContextEntry> contexts)
        {
            IEnumerable<XElement> Waves = (from wave in parentNode.Descendants("Wave") select wave).ToList();
            foreach (XElement wave in Waves)
            {
                // A DoNotBuild tag on the wave or any ancestor, such as its bank, skips the wave
                // entirely.
                if (FindTag(wave, "DoNotBuild") == null)
                {
                    string waveName = wave.Attribute("name").Value;
                    int lastUnderscore = waveName.LastIndexOf("_");
                    string contextName = waveName.Substring(0, lastUnderscore);
                    string variationNumber = waveName.Substring(lastUnderscore + 1, waveName.IndexOf('.') - lastUnderscore - 1);
                    byte num = 0;
                    try
                    {
                        num = Byte.Parse(variationNumber);
                    }
                    catch (System.FormatException)
                    {
                        throw new Exception("Invalid variation number for wave: " + waveName + " bank: " + bankName);
                    }

                    uint nameHash = Hash.Generate(contextName);
                    // Contexts are matched per voice by hash. The first wave fixes ContextData and
                    // the bank index, so the same context in a later bank keeps the earlier bank.
                    VoiceContextEntry voiceContext = (from sc in contexts where sc.NameHash == nameHash select sc).FirstOrDefault();
                    if (voiceContext == null)
                    {
                        if (!m_contextLookup.ContainsKey(contextName))
                        {
                            m_contextLookup.Add(contextName, nameHash);
                        }
                        voiceContext = new VoiceContextEntry();
                        voiceContext.NameHash = nameHash;
                        voiceContext.VariationData = new List<VariationDataEntry>();
                        voiceContext.ContextData = FindContextData(wave);

                        // The index points into the string table written at the end of the binary
                        // file.
                        m_stringTable.Add(new rage.ToolLib.Hash { Value = bankName });
                        voiceContext.BankNameIndex = (uint)m_stringTable.IndexOf(bankName);

                        contexts.Add(voiceContext);
                        m_totalNumberOfContexts++;
                    }

                    byte varData;
                    // A wave without variationData still counts toward NumVariations but adds no
                    // byte.
                    if (FindVariationData(wave, out varData))
                    {
                        m_totalNumberVariationElements++;
                        voiceContext.VariationData.Add(new VariationDataEntry { Data = varData, Number = num });
                    }
                    voiceContext.NumVariations = (byte)(voiceContext.NumVariations + 1);
                }
            }
        }

        /// <summary>
        /// Parses the first contextData Tag below the wave itself, matched with exact case;
        /// ancestors are not searched, and no tag gives 0.
        /// </summary>
        private static byte FindContextData(XElement node)
        {
            var contextData = (from el in node.Descendants("Tag") where el.Attribute("name").Value == "contextData" select el).FirstOrDefault();
            if (contextData != null)
            {
                return Byte.Parse(contextData.Attribute("value").Value);
            }
            return 0;
        }

        /// <summary>
        /// Searches below the wave first, then the direct Tag children of each ancestor. ret holds
        /// the parsed byte when true is returned, and 0 otherwise.
        /// </summary>
        private static bool FindVariationData(XElement node, out byte ret)
        {
            XElement variationData = (from el in node.Descendants("Tag") where el.Attribute("name").Value == "variationData" select el).FirstOrDefault();
            ret = 0;
            if (variationData == null)
            {
                //If the node doesn't have anything, search all ancestor nodes (banks and packs)
                //for a variationData that might be set on there.
                //This avoids the need for adding excessive tags to all speech waves.

                foreach (XElement x in node.Ancestors())
                {
                    // Ancestors are searched from the nearest out, so the nearest one with the
                    // tag wins.
                    foreach (XElement y in x.Elements("Tag"))
                    {
                        if (y.Attribute("name").Value == "variationData")
                        {
                            variationData = y;
                            break;
                        }
                    }
                    if (variationData != null)
                    {
                        break;
                    }
                }
                //Allow it to fail if we still couldn't find the node.
            }
            if (variationData != null)
            {
                ret = Byte.Parse(variationData.Attribute("value").Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This order is required: variation data sets each context's VariationDataOffsetBytes, and
        /// the context table sets each voice's ContextOffsetBytes for the voice table.
        /// </summary>
        private void WriteLookupTables()
        {
            using (var stream = new FileStream(OutputFiles[0], FileMode.Create))
            {
                using (var writer = new rage.ToolLib.Writer.BinaryWriter(stream, PlatformSpecific.IsBigEndian(Platform)))
                {
                    SerializeVoiceContextVariationData(writer);
                    SerializeVoiceContextLookupTable(writer);
                    SerializeVoiceLookupTable(writer);

                    m_stringTable.Serialize(writer);
                }
            }
        }

        /// <summary>
        /// Offsets are measured from just after the count, so the first context with data gets 0
        /// and each later one starts where the previous bytes ended.
        /// </summary>
        private void SerializeVoiceContextVariationData(IWriter writer)
        {
            writer.Write(m_totalNumberVariationElements);
            UInt32 writeStartBytes = writer.Tell();
            foreach (VoiceEntry speechEntry in m_speechEntries)
            {
                foreach (VoiceContextEntry voiceContext in speechEntry.Contexts)
                {
                    if (voiceContext.VariationData.Count > 0)
                    {
                        voiceContext.VariationDataOffsetBytes = (int)(writer.Tell() - writeStartBytes);
                        // Bytes follow variation number, not document order: _02 with data 5 and
                        // _01 with data 9 write 9, then 5. The numbers themselves are not written.
                        foreach (VariationDataEntry variationData in from x in voiceContext.VariationData orderby x.Number select x)
                        {
                            writer.BinWriter.Write(variationData.Data);
                        }
                    } 
                    else 
                    {
                        // -1 marks a context with no variation data.
                        voiceContext.VariationDataOffsetBytes = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Each voice's contexts form one contiguous run sorted by name hash, measured from just
        /// after the count.
        /// </summary>
        private void SerializeVoiceContextLookupTable(IWriter writer)
        {
            writer.Write(m_totalNumberOfContexts);
            UInt32 writeStartBytes = writer.Tell();
            foreach (VoiceEntry speechEntry in m_speechEntries)
            {
                // Taken before the voice's records, so it marks the start of its run; a voice with
                // no contexts gets the next run's start.
                speechEntry.ContextOffsetBytes = writer.Tell() - writeStartBytes;
                foreach (VoiceContextEntry voiceContext in from x in speechEntry.Contexts orderby x.NameHash select x)
                {
                    writer.Write(voiceContext.BankNameIndex);

                    // Variation offset.
                    writer.Write(voiceContext.VariationDataOffsetBytes);
                    writer.Write(voiceContext.NameHash);
                    writer.BinWriter.Write(voiceContext.ContextData);

                    // Write the number of variations for this context (for random selection)
                    writer.BinWriter.Write(voiceContext.NumVariations);
                }
            }
        }

        private void SerializeVoiceLookupTable(IWriter writer)
        {
            // Voices are sorted by hash here while offsets were taken in insertion order; each
            // offset travels with its entry.
            writer.Write((UInt32)m_speechEntries.Count);
            foreach (VoiceEntry entry in from x in m_speechEntries orderby x.NameHash select x)
            {
                //Write contextOffset;
                writer.Write(entry.ContextOffsetBytes);
                writer.Write(entry.NameHash);
                // The context count is narrowed to 16 bits.
                writer.Write((ushort)entry.Contexts.Count);
                writer.Write(entry.PainHash);
            }
        }

        /// <summary>
        /// Writes one name,hash line per entry, with the hash in decimal, in dictionary enumeration
        /// order.
        /// </summary>
        private static void WriteLookupFile(Dictionary<string, uint> lookup, string outputFile)
        {
            using (var outputStream = new FileStream(outputFile, FileMode.Create))
            {
                using (var sw = new StreamWriter(outputStream))
                {
                    foreach (var item in lookup)
                    {
                        sw.Write(item.Key);
                        sw.Write(",");
                        sw.WriteLine(item.Value);
                    }
                    sw.Flush();
                }
            }
        }

        /// <summary>
        /// Returns the first Tag child named tagName, in any case, on the element or the nearest
        /// ancestor that has one; otherwise null.
        /// </summary>
        private static XElement FindTag(XElement element, string tagName)
        {
            foreach (XElement ancestor in element.AncestorsAndSelf())
            {

                foreach (XElement x in (from e in ancestor.Elements("Tag")
                                        where (string.Compare(e.Attribute("name").Value, tagName, true) == 0)
                                        select e))
                {
                    return x;
                }
            }
            return null;
        }
    }
}
