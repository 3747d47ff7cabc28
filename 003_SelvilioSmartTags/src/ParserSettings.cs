/*
 * Holds two process-wide character sets: characters that separate words, and characters that count
 * as one-character words. The static constructor sets defaults, the properties can replace them,
 * and the Is methods test one character at a time against the current set.
 */
namespace Selvilio.SmartTags {
    using System;
    using System.Web;
    using System.Web.Services.Protocols;

    public class ParserSettings {
        // separators, delimiters, Specifies a list of characters that are to be treated as white space.
        // for the purposes of smart tag recognition any other characters than Word table
        // has to be treated as valid delimiters as well
        static private string m_sDelimiters;
        
        // table OneCharacterWords from http://office.microsoft.com/TOOLBOX/GALLERY/dp012315471033.aspx
        static private string m_sOneCharacterWords;

        public static string Delimiters{
            get{
                return m_sDelimiters;
            }
            // A null value is logged and ignored, and the previous set is kept. This guarantees
            // IsDelimiter never runs against a null string.
            set {
                if (value == null) {
                    STLogger.LogMessage(STHandler.GetResourceString("Error027"));
                    return;
                }

                m_sDelimiters = value;
            }
        }

        public static string OneCharacterWords{
            get{
                return m_sOneCharacterWords;
            }
            set {
                if (value == null){
                    STLogger.LogMessage(STHandler.GetResourceString("Error028"));
                    return;
                }

                m_sOneCharacterWords = value;
            }
        }

        /// <summary>
        /// Uses an exact character match, so an empty set makes every character a non-delimiter.
        /// </summary>
        public static bool IsDelimiter(char c) {
            if (m_sDelimiters.IndexOf(c) != -1)
                return true;

            return false;
        }

        public static bool IsOneCharacterWord(char c) {
            if (m_sOneCharacterWords.IndexOf(c) != -1)
                return true;

            return false;
        }

        static ParserSettings() {
            // The escapes are the soft hyphen and the no-break space, so words separated by either
            // one are split as they would be at a plain space.
            m_sDelimiters = " ‑\u00AD\u00A0";
            m_sOneCharacterWords = "!\"#$%&'()+,-./:;<=>[\\]^_`{|}~©®™§‘’“”";
        }
    }
}
