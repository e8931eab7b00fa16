/*
 * Maps DICOM Specific Character Set terms to .NET encodings and converts strings to and from
 * bytes, with extra handling for code pages 50220, 50221, 50222 and 20949. GetEncoding picks one
 * encoding from a list of terms, and GetBytes and GetString then use it, rewriting escape
 * sequences in the byte stream before encoding finishes or decoding starts. The private helpers
 * are byte-level state machines whose flags record whether the previous byte was ESC (0x1B) and
 * what followed it, so each decision is made one byte late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Util
{
    public static class TextEncoding
    {
        /// <summary>
        /// Keys are trimmed character set terms; values are code page numbers passed to
        /// Encoding.GetEncoding. The plain and ISO 2022 forms of a term share a code page, and IR
        /// 13 and IR 14 share one too.
        /// </summary>
        internal static Dictionary<string, int> EncodingMap = new Dictionary<string, int>()
        {
            { "ISO_IR 100", 28591 },
            { "ISO_IR 101", 28592 },
            { "ISO_IR 109", 28593 },
            { "ISO_IR 110", 28594 },
            { "ISO_IR 144", 28595 },
            { "ISO_IR 127", 28596 },
            { "ISO_IR 126", 28597 },
            { "ISO_IR 138", 28598 },
            { "ISO_IR 148", 28599 },
            { "ISO_IR 13", 50221 },
            { "ISO_IR 14", 50221 },
            { "ISO_IR 87", 50220 },
            { "ISO_IR 166", 874 },
            { "ISO_IR 192", 65001 },
            { "ISO_IR 6", 20127 },
            { "ISO 2022 IR 6", 20127 },
            { "ISO 2022 IR 100", 28591 },
            { "ISO 2022 IR 101", 28592 },
            { "ISO 2022 IR 109", 28593 },
            { "ISO 2022 IR 110", 28594 },
            { "ISO 2022 IR 144", 28595 },
            { "ISO 2022 IR 127", 28596 },
            { "ISO 2022 IR 126", 28597 },
            { "ISO 2022 IR 138", 28598 },
            { "ISO 2022 IR 148", 28599 },
            { "ISO 2022 IR 13", 50221 },
            { "ISO 2022 IR 14", 50221 },
            { "ISO 2022 IR 166", 874 },
            { "ISO 2022 IR 87", 50220 },
            { "ISO 2022 IR 159", 50222 },
            { "ISO 2022 IR 149", 20949 },
            { "GB18030", 54936 }
        };

        public static readonly Encoding DefaultEncoding = Encoding.ASCII;

        /// <summary>
        /// Returns one encoding for multi-valued input. Each term is trimmed of spaces and NULs and
        /// looked up; null, empty or unknown terms give ASCII. The highest code page wins, so the
        /// order of terms does not matter: ["", "ISO 2022 IR 87"] yields 20127 and 50220, and 50220
        /// is returned.
        /// </summary>
        public static Encoding GetEncoding(params string[] specificCharacterSets)
        {
            if(specificCharacterSets == null || specificCharacterSets.Length == 0)
            {
                return DefaultEncoding;
            }

            return specificCharacterSets
                    .Select(s =>
                    {
                        if(string.IsNullOrEmpty(s))
                        {
                            return DefaultEncoding;
                        }

                        string key = s.Trim(new char[] { ' ', '\0' });

                        if (!EncodingMap.ContainsKey(key))
                        {
                            return DefaultEncoding;
                        }

                        return Encoding.GetEncoding(EncodingMap[key]);
                    })
                    .OrderByDescending(m => m.CodePage)
                    .First();
        }

        public static byte[] GetBytes(Encoding encoding, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[0];
            }

            byte[] bytes = encoding.GetBytes(value);

            switch (encoding.CodePage)
            {
                case 50220:
                    return Convert42To4A(bytes);
                case 50221:
                case 50222:
                    bytes = Convert42To4A(bytes);
                    return ConvertJIS8(bytes);
                default:
                    return bytes;
            }
        }

        /// <summary>
        /// Rewrites every ESC ( B into ESC ( J, so 1B 28 42 becomes 1B 28 4A. It edits and returns
        /// the caller's array rather than a copy.
        /// </summary>
        private static byte[] Convert42To4A(byte[] src)
        {
            byte[] bytes = src;

            bool check1B = false, checkJISX_208_1990 = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                // The pending flag is tested before it is recomputed from the current byte, so the
                // replaced byte is the one directly after ESC (.
                if (checkJISX_208_1990)
                {
                    if (bytes[i] == (byte)'B')
                    {
                        bytes[i] = 0x4A;
                    }

                    checkJISX_208_1990 = false;
                }

                if (check1B)
                {
                    checkJISX_208_1990 = bytes[i] == (byte)'(';
                }

                check1B = bytes[i] == 0x1B;
            }

            return bytes;
        }

        private static byte[] ConvertJIS8(byte[] src)
        {
            byte[] bytes = src;

            for (int i = 0; i < src.Length; i++)
            {
                if (src.Length >= i + 3 && src[i] == 0x1B && src[i + 1] == (byte)'(' && src[i + 2] == (byte)'I')
                {
                    int i2 = i + 3;
                    for (int j = i + 3; j < src.Length; j++)
                    {
                        if (src[j] == 0x1B)
                        {
                            i2 += (j + 2 < src.Length && src[j + 1] == (byte)'(' && src[j + 2] == (byte)'J' ? 3 : 0);

                            break;
                        }

                        i2++;
                    }

                    byte[] half = new byte[i2 - i];
                    Buffer.BlockCopy(src, i, half, 0, half.Length);

                    byte[] conv = Encoding.Convert(Encoding.GetEncoding(50221), Encoding.GetEncoding(932), half);

                    byte[] byteJISX0212 = new byte[conv.Length + 3];
                    byteJISX0212[0] = 0x1B;
                    byteJISX0212[1] = 0x28;
                    byteJISX0212[2] = 0x4A;
                    Buffer.BlockCopy(conv, 0, byteJISX0212, 3, conv.Length);

                    // The new length is the old length minus the segment plus the converted bytes
                    // with their 3-byte prefix.
                    bytes = new byte[src.Length - (half.Length - byteJISX0212.Length)];
                    Buffer.BlockCopy(src, 0, bytes, 0, i);
                    Buffer.BlockCopy(byteJISX0212, 0, bytes, i, byteJISX0212.Length);

                    // Bytes after the segment are copied behind it, and the whole result is
                    // rescanned recursively, so later runs are found at their shifted indices; the
                    // outer loop then stops.
                    if (src.Length - i2 != 0)
                    {
                        int i3 = i + byteJISX0212.Length;
                        Buffer.BlockCopy(src, i2, bytes, i3, src.Length - i2);

                        bytes = ConvertJIS8(bytes);

                        break;
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// An empty array gives an empty string. For the JIS pages, bytes that pass IsShiftJIS are
        /// decoded with code page 932, and all others first have their escapes rewritten by
        /// ToMicrosoftJIS8. Code page 20949 first loses its ESC $ ) C and ESC ( B sequences.
        /// </summary>
        public static string GetString(Encoding encoding, byte[] bytes)
        {
            string s = "";

            if (bytes.Length == 0)
            {

            }
            else if (encoding.CodePage == 50220 || encoding.CodePage == 50221 || encoding.CodePage == 50222)
            {
                if (IsShiftJIS(bytes))
                {
                    s = Encoding.GetEncoding(932).GetString(bytes);
                }
                else
                {
                    byte[] microsoft = ToMicrosoftJIS8(bytes);

                    s = encoding.GetString(microsoft, 0, microsoft.Length);
                }
            }
            else if (encoding.CodePage == 20949)
            {
                byte[] byteMicrosoft = ToMicrosoftKS(bytes);

                s = encoding.GetString(byteMicrosoft, 0, byteMicrosoft.Length);
            }
            else
            {
                s = encoding.GetString(bytes, 0, bytes.Length);
            }

            return s;
        }

        /// <summary>
        /// Any control byte other than NUL, such as ESC, rules this out. Otherwise only the first
        /// byte above 128 and the byte after it decide: 0x82 0xA0 gives true, 0x82 0x30 gives
        /// false, and no byte above 128 gives false.
        /// </summary>
        private static bool IsShiftJIS(byte[] value)
        {
            bool b = false;

            foreach (byte c in value)
            {
                if (c < 32 && c != 0)
                {
                    return false;
                }
            }

            foreach (byte c in value)
            {
                if (!b)
                {
                    b = c > 128;
                }
                else
                {
                    return c >= 64;
                }
            }

            return false;
        }

        private static byte[] ToMicrosoftJIS8(byte[] src)
        {
            byte[] bytes = new byte[src.Length];
            Buffer.BlockCopy(src, 0, bytes, 0, src.Length);

            bool check1B = false, checkJISX_0201 = false, checkKana = false, checkX212_1990 = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (checkJISX_0201)
                {
                    if (bytes[i] == (byte)'J')
                    {
                        bytes[i] = (byte)'B';
                    }

                    checkJISX_0201 = false;
                }

                if (checkKana && bytes[i] == (byte)'I')
                {
                    bytes[i] = (byte)'B';
                    bytes[i - 1] = (byte)'(';

                    checkKana = false;
                }

                if (check1B)
                {
                    checkJISX_0201 = bytes[i] == (byte)'(';
                    checkKana = bytes[i] == (byte)')';
                    checkX212_1990 = bytes[i] == (byte)'$';
                }

                check1B = bytes[i] == 0x1B;

                // checkX212_1990 is recomputed only on the byte after an ESC, so it stays set for
                // every byte of an ESC $ section.
                if (checkX212_1990 && !check1B)
                {
                    if ((bytes[i] < 33) || (126 < bytes[i]))
                    {
                        byte x = bytes[i];

                        List<byte> lb = new List<byte>();
                        lb.AddRange(bytes);

                        lb.Insert(i, (byte)'B');
                        lb.Insert(i, (byte)'(');
                        lb.Insert(i, 0x1B);

                        if (i + 1 == bytes.Length)
                        {
                            return lb.ToArray();
                        }
                        else
                        {
                            // After the three inserted bytes, x sits at i + 3, so i2 = i + 4 is
                            // just past it, and each following equal byte extends it. For example,
                            // 1B 24 42 20 20 41 becomes 1B 24 42 1B 28 42 20 20 1B 24 42 41.
                            int i2 = i + 4;

                            for (int j = i + 1; j < bytes.Length; j++)
                            {
                                if (bytes[j] != x)
                                {
                                    break;
                                }

                                i2++;
                            }

                            lb.Insert(i2, (byte)'B');
                            lb.Insert(i2, (byte)'$');
                            lb.Insert(i2, 0x1B);

                            // The rebuilt array is rescanned from the start. The inserted ESC ( B
                            // clears the ESC $ state, so the wrapped run is not wrapped again.
                            return ToMicrosoftJIS8(lb.ToArray());
                        }
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Two passes that delete escape sequences: the first removes every ESC $ ) C, the second
        /// every ESC ( B. A partial match is written back unchanged, so ESC $ A keeps all three
        /// bytes.
        /// </summary>
        private static byte[] ToMicrosoftKS(byte[] src)
        {
            List<byte> lb = new List<byte>();

            bool check1B = false, check24 = false, check29 = false;
            for (int i = 0; i < src.Length; i++)
            {
                if (check29)
                {
                    check29 = false;

                    check24 = false;
                    check1B = false;

                    if (src[i] == (byte)'C')
                    {
                        continue;
                    }

                    lb.Add(0x1B);
                    lb.Add(0x24);
                    lb.Add(0x29);
                }

                if (check24)
                {
                    check29 = src[i] == 0x29;

                    if (check29)
                    {
                        continue;
                    }

                    check24 = false;
                    check1B = false;

                    lb.Add(0x1B);
                    lb.Add(0x24);
                }

                if (check1B)
                {
                    check24 = src[i] == 0x24;

                    if (check24)
                    {
                        continue;
                    }

                    lb.Add(0x1B);
                }

                check1B = src[i] == 0x1B;

                if (!check1B)
                {
                    lb.Add(src[i]);
                }
            }

            // The second pass scans the first pass's output with the same pending-flag pattern.
            byte[] byteB = lb.ToArray();
            lb = new List<byte>();

            check1B = false;
            bool checkB = false;
            for (int i = 0; i < byteB.Length; i++)
            {
                if (checkB)
                {
                    checkB = false;

                    check1B = false;

                    if (byteB[i] == (byte)'B')
                    {
                        continue;
                    }

                    lb.Add(0x1B);
                    lb.Add(0x28);
                }

                if (check1B)
                {
                    checkB = byteB[i] == 0x28;

                    if (checkB)
                    {
                        continue;
                    }

                    lb.Add(0x1B);
                }

                check1B = byteB[i] == 0x1B;

                if (!check1B)
                {
                    lb.Add(byteB[i]);
                }
            }

            return lb.ToArray();
        }
    }
}
