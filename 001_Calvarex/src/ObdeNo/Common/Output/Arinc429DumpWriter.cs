/*
 * Writes two diagnostic text dumps of ION100 logs. Both dumps are encoded as ISO-8859-1 and
 * replace any existing file at the path. WriteFileARINC converts the logs to ARINC 429 words,
 * counts the words for each label and channel, and prints the bit fields of every word whose label
 * is 320. WriteFile instead summarises the logs: their time span, a count for each message type,
 * and the timestamps and normFrt values that repeat among Attitude logs. The two methods share no
 * state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calvarex.ObdeNo.Common.Output;
using System.Text;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Output {
    public class Arinc429DumpWriter {
        internal void WriteFileARINC(string path, List<ION100Log> logs, TranslationTemplate template) {
            // The flip-bit settings for channel A and channel B come from the template and are
            // passed to the mangler as they are.
            List<Arinc429Word> words = new Arinc429Mangler(true).GetWords(logs, template.Arinc429ChannelAFlipBits, template.Arinc429ChannelBFlipBits);

            Dictionary<string, int> labelNumbers = new Dictionary<string, int>();

            foreach (Arinc429Word word in words) {
                // Keying by label plus channel counts the same label seen on two channels under
                // two separate keys.
                string labelName = word.LabelString + ":" + word.Channel;

                if (!labelNumbers.ContainsKey(labelName)) {
                    labelNumbers.Add(labelName, 0);
                }

                labelNumbers[labelName]++;
            }

            using (StreamWriter writer = new StreamWriter(
                new FileStream(path, FileMode.Create, FileAccess.Write),
                Encoding.GetEncoding("iso-8859-1")
                )) {

                // Counts are written before the bit dump, one line per key, in Dictionary
                // enumeration order rather than any sorted order.
                foreach (KeyValuePair<string, int> keypair in labelNumbers) {
                    writer.WriteLine(keypair.Key + " " + keypair.Value);
                }

                foreach (Arinc429Word word in words) {
                    // Only words with label string "320" are dumped, with fields printed from
                    // parity down to label. The SSM, BNR, SDI and label fields are zero-padded to
                    // 2, 18, 2 and 8 bits so the columns line up, while parity is written
                    // unpadded.
                    if (word.LabelString == "320") {

                        writer.WriteLine(String.Join(" ", new string[] {
                            Convert.ToString(word.Parity, 2), 
                            Convert.ToString(word.SSM, 2).PadLeft(2,'0'),
                            Convert.ToString(word.GetBNRValue(18, true), 2).PadLeft(18, '0'),
                            Convert.ToString(word.SDI, 2).PadLeft(2,'0'),
                            Convert.ToString(word.Label, 2).PadLeft(8,'0')
                        }));
                    }
                }
            }
        }



        internal void WriteFile(string path, List<ION100Log> logs, TranslationTemplate template) {
            Dictionary<string, int> messageCounts = new Dictionary<string, int>();
            Dictionary<long, int> timeCounts = new Dictionary<long, int>();
            Dictionary<long, int> frtCounts = new Dictionary<long, int>();

            // minTime starts at long.MaxValue and maxTime at 0, so the first log moves both.
            long minTime = long.MaxValue;
            long maxTime = 0;

            foreach (ION100Log log in logs) {
                if (log.time_tMs < minTime) {
                    minTime = log.time_tMs;
                }
                if (log.time_tMs > maxTime) {
                    maxTime = log.time_tMs;
                }

                // The name joins the enum member name with the raw value, as "NAME [n]". If
                // logType has no IONODEMESSAGES member, GetName returns null and only " [n]"
                // remains.
                string logName = Enum.GetName(typeof(IONODEMESSAGES), log.logType) + " [" + log.logType.ToString() + "]";

                if (!messageCounts.ContainsKey(logName)) {
                    messageCounts.Add(logName, 0);
                }

                // Only Attitude logs feed the timestamp and normFrt tallies, while every log
                // counts toward messageCounts.
                if (log is Attitude) {
                    if (!timeCounts.ContainsKey(log.time_tMs)) {
                        timeCounts.Add(log.time_tMs, 0);
                    }
                    timeCounts[log.time_tMs]++;

                    if (!frtCounts.ContainsKey(log.normFrt)) {
                        frtCounts.Add(log.normFrt, 0);
                    }
                    frtCounts[log.normFrt]++;
                }
                    
                messageCounts[logName]++;
            }

            using (StreamWriter writer = new StreamWriter(
                new FileStream(path, FileMode.Create, FileAccess.Write),
                Encoding.GetEncoding("iso-8859-1")
                )) {

                // Integer division truncates, so a span of 2500 ms prints 2.
                writer.WriteLine("Duration (Sec): " + ((maxTime - minTime) / 1000));

                foreach (KeyValuePair<string, int> keypair in messageCounts) {
                    writer.WriteLine(keypair.Key + ":  " + keypair.Value);
                }

                writer.WriteLine("Calculated times");

                foreach (KeyValuePair<long, int> keypair in timeCounts) {
                    // Only values seen more than once are listed, so these sections show
                    // duplicates. The section heading is printed even when no value qualifies.
                    if (keypair.Value > 1) {
                        writer.WriteLine(keypair.Key + ":  " + keypair.Value);
                    }
                }

                writer.WriteLine("Frts");

                foreach (KeyValuePair<long, int> keypair in frtCounts) {
                    if (keypair.Value > 1) {
                        writer.WriteLine(keypair.Key + ":  " + keypair.Value);
                    }
                }
            }
        }
    }
}
