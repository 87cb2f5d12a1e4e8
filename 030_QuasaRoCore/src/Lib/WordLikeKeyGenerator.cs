/*
 * Builds random keys of exactly the requested length by alternating pronounceable letter runs with
 * short digit runs, always starting with letters. Each letter run alternates consonant and vowel
 * slots, draws from weighted character pools, and sometimes uses a two-letter cluster. A letter
 * run is drawn again until it contains no entry of the block list. All randomness comes from one
 * shared static cryptographic generator, which is wrapped to give unbiased integers in a range.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace QuasaRo.Core.Lib {
    public class WordLikeKeyGenerator : IKeyGenerator {
        /// <summary>
        /// Repeated letters weight the draw: 'e' appears 7 times among the 25 characters, so a
        /// vowel slot yields 'e' with probability 7/25 and 'u' with 3/25.
        /// </summary>
        private const string Vowels = "aaaaaeeeeeeeiiiiiooooouuu";
        /// <summary>
        /// Consonant slots are weighted the same way over 55 characters, of which 't' has 6; 'q' is
        /// absent, so it only appears through the "qu" cluster.
        /// </summary>
        private const string Consonants = "bbcccdddfffgghhhhjklllmmmnnnnnpprrrrrsssssttttttvwwxyyz";

        /// <summary>
        /// Each cluster fills a consonant slot and the slot after it; the consonant/vowel toggle
        /// still flips only once, so the next slot drawn is a vowel.
        /// </summary>
        private static readonly string[] Vowelafter = { "th", "ch", "sh", "qu" };
        /// <summary>
        /// Each cluster fills a vowel slot plus one more slot, and a consonant slot follows it.
        /// </summary>
        private static readonly string[] Consonantafter = { "oo", "ee" };

        /// <summary>
        /// One generator is shared by every instance and by every static helper below.
        /// </summary>
        private static readonly SecureRandom Rnd = new SecureRandom();
        
        // remove with caution due to vowels, consonants, et al
        private static readonly string[] BadWords = {
            "ahole",
            "amcik",
            "anus",
            "arschloch",
            "arse",
            "ashle",
            "asholes",
            "ass",
            "ayir",
            "azzhole",
            "bassterds",
            "bastard",
            "basterd",
            "biatch",
            "bitch",
            "blowjob",
            "boffing",
            "boiolas",
            "bollock",
            "boobs",
            "breasts",
            "btch",
            "buceta",
            "butt",
            "cabron",
            "carpetmuncher",
            "cawk",
            "cazzo",
            "cck",
            "ccks",
            "chink",
            "chraa",
            "chuj",
            "cipa",
            "ck",
            "clit",
            "cnts",
            "cntz",
            "cock",
            "crap",
            "cum",
            "cunt",
            "damn",
            "daygo",
            "dego",
            "dick",
            "dike",
            "dild",
            "dilld",
            "dirsa",
            "dmn",
            "dominatricks",
            "dominatrics",
            "dominatrix",
            "dupa",
            "dyke",
            "dziwka",
            "ejackulate",
            "ejakulate",
            "ekrem",
            "ekto",
            "enculer",
            "enema",
            "faen",
            "fag",
            "faig",
            "fanculo",
            "fanny",
            "fart",
            "fatass",
            "fcuk",
            "feces",
            "feg",
            "felcher",
            "ficken",
            "fitt",
            "flikker",
            "flippingthebird",
            "foreskin",
            "fotze",
            "fuck",
            "fudgepacker",
            "fuk",
            "futkretzn",
            "fuxr",
            "gay",
            "gk",
            "goddamned",
            "gook",
            "guiena",
            "har",
            "hell",
            "helvete",
            "hoar",
            "hoer",
            "honkey",
            "hoor",
            "hore",
            "huevon",
            "hui",
            "hxr",
            "injun",
            "jackoff",
            "jackoff",
            "jap",
            "japs",
            "jerkoff",
            "jisim",
            "jism",
            "jiss",
            "jizm",
            "jizz",
            "kanker",
            "kawk",
            "kike",
            "klootzak",
            "knob",
            "knulle",
            "kraut",
            "kuk",
            "kunt",
            "kurac",
            "kurwa",
            "kusi",
            "kyrpa",
            "lesbian",
            "lesbo",
            "lezzian",
            "lich",
            "lipshits",
            "lipshitz",
            "litch",
            "mamhoon",
            "masochist",
            "masokist",
            "massterbait",
            "masstrbait",
            "masstrbate",
            "masterbat",
            "masterbat",
            "masturbat",
            "merd",
            "mibun",
            "mofo",
            "mouliewop",
            "muie",
            "mulkku",
            "muschi",
            "nastt",
            "nazi",
            "nepesaurio",
            "ngr",
            "nigga",
            "nigger",
            "nigur",
            "niiger",
            "niigr",
            "nutsack",
            "orafis",
            "orgasim",
            "orgasm",
            "orgasum",
            "oriface",
            "orifice",
            "orifiss",
            "orospu",
            "packi",
            "packie",
            "packy",
            "paki",
            "paky",
            "paska",
            "pecker",
            "peeenus",
            "peenus",
            "peinus",
            "penas",
            "penis",
            "penus",
            "penuus",
            "perse",
            "phuc",
            "phuk",
            "picka",
            "pierdol",
            "pillu",
            "pimmel",
            "pimpis",
            "piss",
            "pizda",
            "polac",
            "polak",
            "poonani",
            "poontsee",
            "poop",
            "porn",
            "prc",
            "preteen",
            "prk",
            "prn",
            "pula",
            "pule",
            "pusse",
            "pussy",
            "puta",
            "puto",
            "puuke",
            "qahbeh",
            "queef",
            "queer",
            "queers",
            "queerz",
            "qweers",
            "qweerz",
            "qweir",
            "rautenberg",
            "recktum",
            "rectum",
            "retard",
            "sadist",
            "scank",
            "schaffer",
            "scheiss",
            "schlampe",
            "schlong",
            "schmuck",
            "screw",
            "screwing",
            "scrotum",
            "semen",
            "sex",
            "sharmuta",
            "sharmute",
            "shemale",
            "shipal",
            "shit",
            "shiz",
            "shyt",
            "skanck",
            "skank",
            "skribz",
            "skurwysyn",
            "slut",
            "smut",
            "sonofabitch",
            "sphencter",
            "spic",
            "spierdalaj",
            "splooge",
            "suka",
            "teets",
            "teez",
            "testical",
            "testicle",
            "tit",
            "turd",
            "twat",
            "vagiina",
            "vagina",
            "vagna",
            "vajina",
            "vajna",
            "vittu",
            "vullva",
            "vulva",
            "wank",
            "wetback",
            "whoar",
            "whor",
            "whr",
            "wichser",
            "wop",
            "xrated",
            "xxx",
            "yed",
            "zabourah"
        };

        /// <summary>
        /// Returns exactly length characters, alternating letter runs of 3 to 6 with digit runs of
        /// 1 to 2. Example for 10: a 5-letter run leaves 5, a 2-digit run leaves 3, then a letter
        /// run drawn as 6 is clamped to 3, giving "xxxxx12xxx".
        /// </summary>
        public string GenerateKey(int length) {
            // Zero and negative lengths are rejected rather than returning an empty key.
            if (length <= 0) {
                throw new ArgumentOutOfRangeException(nameof(length), length, "Cannot generate a key with less than 1 length");
            }
            var key = "";
            var wordLike = true; // generate word first

            while (length > 0) {
                var keyLength = length;
                if (wordLike) {
                    // The upper bound is exclusive, so word runs are 3 to 6 letters.
                    var wordLength = Rnd.Next(3, 7);

                    // Clamping to the remaining length keeps the total exact, so the final run may
                    // be shorter than 3, and a length of 1 yields a single letter.
                    keyLength = Math.Min(keyLength, wordLength);
                    
                    key += GenerateSanitizedWordLikeKey(keyLength);
                } else {
                    // The upper bound is exclusive here too, so digit runs are 1 or 2 digits.
                    var numberLength = Rnd.Next(1, 3);
                    
                    keyLength = Math.Min(keyLength, numberLength);
                    
                    key += GenerateNumber(keyLength);
                }
                length -= keyLength;
                // The flag flips after every run, so a digit run always separates two letter runs.
                wordLike = !wordLike;
            }
            return key;
        }

        /// <summary>
        /// Each digit is drawn independently from 0 to 9, and because the result is a string,
        /// leading zeros are kept.
        /// </summary>
        private static string GenerateNumber(int length) {
            var key = "";
            
            while (length-- > 0) {
                key += Rnd.Next(10).ToString();
            }
            
            return key;
        }

        /// <summary>
        /// The whole word is redrawn until no block-list entry occurs in it; there is no retry cap,
        /// so the loop ends only when a draw passes.
        /// </summary>
        private static string GenerateSanitizedWordLikeKey(int length) {
            string key;
            
            do {
                key = GenerateWordLikeKey(length);
            } while (ContainsBadWord(key));
            
            return key;
        }

        /// <summary>
        /// A match anywhere in the word counts, ignoring case: "tita" is rejected because it
        /// contains "tit". Only letter runs pass through this check.
        /// </summary>
        private static bool ContainsBadWord(string key) {
            return BadWords.Any(badWord => key.IndexOf(badWord, StringComparison.InvariantCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Builds exactly length letters, starting with a consonant slot and toggling the slot type
        /// each iteration. Trace for 4: slot 0 draws the "th" cluster and skips slot 1, slot 2 is
        /// the vowel "a", and slot 3 is the consonant "n", giving "than".
        /// </summary>
        private static string GenerateWordLikeKey(int length) {
            var key = "";
            var vowel = false;

            for (var i = 0; i < length; i++) {
                if (vowel) {
                    // A 1 in 5 draw picks a cluster, but only when at least two slots remain; on
                    // the last slot a single letter is used, so the word never overruns length.
                    if (Rnd.Next(0, 5) == 0 && i < length - 1) {
                        key += Consonantafter[Rnd.Next(0, Consonantafter.Length)];
                        // This consumes the second slot that the cluster filled.
                        i++;
                    } else {
                        key += Vowels.Substring(Rnd.Next(0, Vowels.Length), 1);
                    }
                } else {
                    if (Rnd.Next(0, 5) == 0 && i < length - 1) {
                        key += Vowelafter[Rnd.Next(0, Vowelafter.Length)];
                        i++;
                    } else {
                        key += Consonants.Substring(Rnd.Next(0, Consonants.Length), 1);
                    }
                }
                vowel = !vowel;
            }
            return key;
        }

        /// <summary>
        /// Produces integers without modulo bias from a cryptographic byte source.
        /// </summary>
        private sealed class SecureRandom {
            private readonly RandomNumberGenerator _generator = RandomNumberGenerator.Create();

            /// <summary>
            /// Returns a value in the half-open range 0 to maxValue minus 1.
            /// </summary>
            public int Next(int maxValue) {
                return Next(0, maxValue);
            }

            /// <summary>
            /// Returns a value in the half-open range from minValue to maxValue.
            /// </summary>
            public int Next(int minValue, int maxValue) {
                var range = (uint)(maxValue - minValue);
                // An empty range has only one answer, and returning early avoids a modulo by zero
                // below.
                if (range == 0) {
                    return minValue;
                }
                // Limit is the largest multiple of range that fits in a uint; values at or above
                // it are drawn again, so every residue is equally likely. For range 10,
                // uint.MaxValue % 10 is 5, so limit is 4294967290 and the top 5 values are
                // rejected.
                var limit = uint.MaxValue - uint.MaxValue % range;
                var bytes = new byte[4];
                uint value;
                do {
                    _generator.GetBytes(bytes);
                    // Byte order does not matter here, since all four bytes are random.
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);
                return minValue + (int)(value % range);
            }
        }
    }
}
