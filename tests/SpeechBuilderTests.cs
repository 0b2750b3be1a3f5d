/*
 * Runs SpeechBuilder on small XML pack descriptions written into a temporary directory, then
 * checks what it produced: the binary lookup file (parsed back into records by Read), the text
 * lists, console messages, the exit code and thrown exceptions. xUnit builds a new class instance
 * for each test, so every test gets its own directory and its own console capture, and Dispose
 * undoes both. Read walks the lookup file in a fixed order: variation bytes, contexts, voices,
 * then strings. It also asserts that no bytes are left over, so any change to the file layout
 * breaks every test that reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace audSpeechBuilder.Tests
{
    public class SpeechBuilderTests : IDisposable
    {
        /// <summary>
        /// The fields are in the order of one context record in the file: three 32-bit numbers,
        /// then two single bytes. Read fills them positionally.
        /// </summary>
        private record Context(uint BankIndex, int VariationOffset, uint NameHash, byte ContextData, byte NumVariations);
        /// <summary>
        /// The fields are in the order of one voice record in the file: two 32-bit numbers, then
        /// two 16-bit numbers.
        /// </summary>
        private record Voice(uint ContextOffset, uint NameHash, ushort NumContexts, ushort PainHash);
        private record Lookup(byte[] Variations, Context[] Contexts, Voice[] Voices, string[] Strings);

        // Hashes of the names used below.
        private const uint V = 3540782697, W = 3524005078, HI = 2280355610, BYE = 3064511427, YO = 1108438209;

        // Voice V (pain X) lists BYE before HI and takes HI out of order; voice W has no
        // variationData at all.
        private const string TwoVoices = @"<Packs><Pack name='P'>
  <Bank name='A'><Tag name='voice' value='V'/><Tag name='pain' value='X'/><Tag name='variationData' value='9'/>
    <Wave name='BYE_01.WAV'/>
    <Wave name='HI_02.WAV'><Tag name='variationData' value='2'/></Wave>
    <Wave name='HI_01.WAV'><Tag name='variationData' value='1'/></Wave>
  </Bank>
  <Bank name='B'><Tag name='voice' value='W'/><Wave name='YO_01.WAV'/></Bank>
</Pack></Packs>";

        /// <summary>
        /// Each test instance has its own directory, so the fixed names in.xml and out.dat cannot
        /// collide between tests.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
        private readonly TextWriter m_stdout = Console.Out;
        private readonly StringWriter m_console = new StringWriter();

        public SpeechBuilderTests()
        {
            // The console is redirected before any build runs, so SpeechBuilder's messages land in
            // m_console, where tests can search them.
            Console.SetOut(m_console);
        }

        public void Dispose()
        {
            // The console is restored before the directory is deleted, so it is back in place even
            // if Delete throws.
            Console.SetOut(m_stdout);
            Directory.Delete(m_dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(m_dir, name);
        }

        private string[] Args(string xml, params string[] more)
        {
            File.WriteAllText(PathOf("in.xml"), xml);
            // -input and -output come first, and extra arguments follow them. Because output order
            // is kept, out.dat is always the first output, and any further -output paths come
            // after it.
            return new[] { "-input", PathOf("in.xml"), "-output", PathOf("out.dat") }.Concat(more).ToArray();
        }

        private void Build(string xml, params string[] more)
        {
            new SpeechBuilder(Args(xml, more)).Run();
        }

        private Lookup Read(bool bigEndian = false)
        {
            byte[] data = File.ReadAllBytes(PathOf("out.dat"));
            int pos = 0;
            // Take returns the next n bytes and advances pos. For example, with pos at 4 and n at
            // 3, it returns data[4..7] and leaves pos at 7.
            byte[] Take(int n)
            {
                pos += n;
                return data[(pos - n)..pos];
            }
            // Number is used only for multi-byte fields. For big-endian files it reverses the
            // bytes into the little-endian order that BitConverter reads on a little-endian
            // machine. Single bytes go through Take directly.
            byte[] Number(int n)
            {
                byte[] bytes = Take(n);
                if (bigEndian)
                {
                    Array.Reverse(bytes);
                }
                return bytes;
            }
            uint U32() => BitConverter.ToUInt32(Number(4));
            ushort U16() => BitConverter.ToUInt16(Number(2));

            byte[] variations = Take((int)U32());
            var contexts = new Context[U32()];
            for (int i = 0; i < contexts.Length; i++)
            {
                // C# evaluates arguments left to right, so the five reads happen in field order.
                contexts[i] = new Context(U32(), (int)U32(), U32(), Take(1)[0], Take(1)[0]);
            }
            var voices = new Voice[U32()];
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i] = new Voice(U32(), U32(), U16(), U16());
            }
            var strings = new string[U32()];
            for (int i = 0; i < strings.Length; i++)
            {
                // Strings are zero-terminated. The bytes up to the next zero are decoded, and
                // pos++ skips the terminator, so "P\A" uses four bytes.
                int end = Array.IndexOf(data, (byte)0, pos);
                strings[i] = Encoding.UTF8.GetString(Take(end - pos));
                pos++;
            }
            Assert.Equal(data.Length, pos);
            return new Lookup(variations, contexts, voices, strings);
        }

        [Theory]
        [InlineData("PC", false)]
        [InlineData("XENON", true)]
        public void WritesLookupFileInPlatformByteOrder(string platform, bool bigEndian)
        {
            Build(TwoVoices, "-platform", platform);

            Lookup lookup = Read(bigEndian);
            // BYE's byte first (list order), then HI's in take order; YO has none.
            Assert.Equal(new byte[] { 9, 1, 2 }, lookup.Variations);
            // HI's variations start at offset 1 because BYE's byte sits at 0. YO's offset is -1
            // because voice W has no variation data. BankIndex 0 and 1 point at the strings "P\A"
            // and "P\B".
            Assert.Equal(new[]
            {
                new Context(0, 1, HI, 0, 2),
                new Context(0, 0, BYE, 0, 1),
                new Context(1, -1, YO, 0, 1),
            }, lookup.Contexts);
            // W sorts before V; pain hashes are the low bytes of "X" and "".
            Assert.Equal(new[] { new Voice(28, W, 1, 197), new Voice(0, V, 2, 39) }, lookup.Voices);
            Assert.Equal(new[] { @"P\A", @"P\B" }, lookup.Strings);
        }

        [Fact]
        public void XslReshapesInputBeforeChecksAndBuild()
        {
            File.WriteAllText(PathOf("in.xsl"), @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>
  <xsl:template match='Speaker'><Tag name='voice' value='{@value}'/></xsl:template>
  <xsl:template match=""Wave[@name='JUNK.WAV']""/>
</xsl:stylesheet>");

            Build("<Packs><Pack name='P'><Bank name='A'><Speaker value='V'/><Wave name='JUNK.WAV'/><Wave name='HI_01.WAV'/></Bank></Pack></Packs>",
                  "-xsl", PathOf("in.xsl"));

            // The stylesheet copies everything, turns Speaker into a voice tag and drops JUNK.WAV.
            // That leaves one context, and no pain tag, giving 197, as for W above.
            Assert.Equal(new[] { new Voice(0, V, 1, 197) }, Read().Voices);
        }

        [Fact]
        public void WritesVoiceAndContextLists()
        {
            Build(TwoVoices, "-output", PathOf("voices.txt"), "-output", PathOf("contexts.txt"));

            // The text lists are sorted by name, while the voice records in the binary file are
            // ordered W before V.
            Assert.Equal(new[] { "V," + V, "W," + W }, File.ReadAllLines(PathOf("voices.txt")));
            Assert.Equal(new[] { "BYE," + BYE, "HI," + HI, "YO," + YO }, File.ReadAllLines(PathOf("contexts.txt")));
        }

        [Fact]
        public void BadTakeNumbersAreAllReportedAndExitCodeIsMinusOne()
        {
            string[] args = Args("<Packs><Pack name='P'><Bank name='A'><Tag name='voice' value='V'/>" +
                                 "<Wave name='HI.WAV'/><Wave name='HI_300.WAV'/><Wave name='HI_01.WAV'/></Bank></Pack></Packs>");
            try
            {
                // The test goes through the program's entry point instead of Run, so it sees how
                // errors are reported: through console output and Environment.ExitCode.
                typeof(SpeechBuilder).Assembly.EntryPoint.Invoke(null, new object[] { args });
                Assert.Equal(-1, Environment.ExitCode);
            }
            finally
            {
                // ExitCode belongs to the whole process, so it is reset here to keep -1 from
                // leaking into the test host.
                Environment.ExitCode = 0;
            }

            string output = m_console.ToString();
            Assert.Contains(@"Invalid variation number for wave: HI.WAV bank: P\A", output);
            Assert.Contains(@"Invalid variation number for wave: HI_300.WAV bank: P\A", output);
            Assert.Contains("System.Exception: Errors detected in one or more speech nodes.", output);
            // Both bad waves are reported, and the valid HI_01 is not. This shows that errors are
            // collected across waves rather than stopping at the first.
            Assert.DoesNotContain("HI_01", output);
        }

        [Fact]
        public void MismatchedPainTagsStopTheBuild()
        {
            var ex = Assert.Throws<Exception>(() => Build(@"<Packs><Pack name='P'>
  <Bank name='A'><Tag name='voice' value='V'/><Tag name='pain' value='X'/><Wave name='HI_01.WAV'/></Bank>
  <Bank name='B'><Tag name='voice' value='V'/><Tag name='pain' value='Y'/><Wave name='YO_01.WAV'/></Bank>
</Pack></Packs>"));

            // The exception message names no voice; only the console line carries the voice name.
            Assert.Equal("Mismatched pain tags for voice.", ex.Message);
            Assert.Contains("Mismatched pain tags for voice V", m_console.ToString());
        }

        // DoNotBuild on a wave or a bank leaves its waves out of the bytes and the count, a later
        // bank with no pain tag is accepted, contextData fills the context's byte, and a voice tag
        // outside a pack is ignored.
        [Fact]
        public void BuildRules()
        {
            Build(@"<Packs><Tag name='voice' value='LOST'/><Pack name='P'>
  <Bank name='A'><Tag name='voice' value='V'/><Tag name='pain' value='X'/>
    <Wave name='HI_01.WAV'><Tag name='contextData' value='5'/><Tag name='variationData' value='4'/></Wave>
    <Wave name='HI_02.WAV'><Tag name='DoNotBuild' value='1'/><Tag name='variationData' value='6'/></Wave>
  </Bank>
  <Bank name='B'><Tag name='voice' value='V'/><Tag name='DoNotBuild' value='1'/><Wave name='YO_01.WAV'/></Bank>
</Pack></Packs>");

            Lookup lookup = Read();
            // Only HI_01's byte 4 remains; HI_02's 6 is dropped along with that wave.
            Assert.Equal(new byte[] { 4 }, lookup.Variations);
            // The single context is HI's. Bank B contributes no YO context, and contextData 5
            // fills the ContextData byte.
            Assert.Equal(new[] { new Context(0, 0, HI, 5, 1) }, lookup.Contexts);
            Assert.Equal(new[] { new Voice(0, V, 1, 39) }, lookup.Voices);
            Assert.Contains("Ignoring voice tag LOST", m_console.ToString());
        }

        [Fact]
        public void NearestAncestorVariationDataWins()
        {
            Build(@"<Packs><Pack name='P'><Tag name='variationData' value='7'/>
  <Bank name='A'><Tag name='voice' value='V'/><Tag name='variationData' value='2'/><Wave name='HI_01.WAV'/><Wave name='HI_02.WAV'/></Bank>
  <Bank name='B'><Tag name='voice' value='W'/><Wave name='YO_01.WAV'/></Bank>
</Pack></Packs>");

            // Bank A's two waves take its own value, 2, over the pack's 7. Bank B has none of its
            // own, so YO inherits 7 from the pack.
            Assert.Equal(new byte[] { 2, 2, 7 }, Read().Variations);
        }
    }
}
