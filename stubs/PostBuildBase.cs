// Stand-in for the maker's audAssetPostBuilderCommon library: only what SpeechBuilder calls.
using System;
using System.Collections.Generic;

namespace audAssetPostBuilderCommon
{
    /// <summary>
    /// Base of a post-build step: reads "-input FILE" and "-output FILE" (both may repeat, order
    /// kept), "-platform NAME" and "-xsl FILE" from the command line.
    /// </summary>
    public abstract class PostBuildBase
    {
        protected PostBuildBase(string[] args)
        {
            InputFiles = new List<string>();
            OutputFiles = new List<string>();
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("Missing value for argument: " + args[i]);
                }
                string value = args[i + 1];
                switch (args[i])
                {
                    case "-input":
                        InputFiles.Add(value);
                        break;
                    case "-output":
                        OutputFiles.Add(value);
                        break;
                    case "-platform":
                        Platform = value;
                        break;
                    case "-xsl":
                        XSLFile = value;
                        break;
                    default:
                        throw new ArgumentException("Unknown argument: " + args[i]);
                }
            }
        }

        public List<string> InputFiles { get; private set; }
        public List<string> OutputFiles { get; private set; }
        public string Platform { get; private set; }
        public string XSLFile { get; private set; }

        public abstract void Run();
    }
}
