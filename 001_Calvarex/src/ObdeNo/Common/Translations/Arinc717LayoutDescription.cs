/*
 * Produces text reports of an ARINC 717 export layout from a translation template. The constructor
 * indexes every translation whose 717 export options are enabled by the word index of each of its
 * export words, so several parameters can share one word. FrameLayout and Collisions read that
 * index, while ParameterDescriptions walks the template directly. FrameLayout starts with the
 * Collisions report, and both it and ParameterDescriptions shift printed word numbers by the input
 * subframe size when the output carries the input stream.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations.Export;
using System.Text;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class Arinc717LayoutDescription
	{
		private TranslationTemplate mTemplate;
		/// <summary>
		/// Maps a word index to every (translation, export word) pair placed in it, in the order
		/// the template enumerates translations; one translation can appear under several indices.
		/// </summary>
		private Dictionary<int, List<Tuple<TranslationBase, Arinc717ExportWord>>> mWordLookup
			= new Dictionary<int, List<Tuple<TranslationBase, Arinc717ExportWord>>>() ;

		public Arinc717LayoutDescription(TranslationTemplate template)
		{
			mTemplate = template;
			BuildLookup();
		}

		private void BuildLookup()
		{
			foreach (TranslationBase trans in mTemplate.Translations.Values)
			{
				var options = trans.Arinc717ExportParameterOptions;
				if (options.Enabled)
				{
					foreach(var word in options.Words)
					{
						if (!mWordLookup.ContainsKey(word.WordIndex))
						{
							mWordLookup.Add(word.WordIndex, new List<Tuple<TranslationBase, Arinc717ExportWord>>());
						}
						mWordLookup[word.WordIndex].Add(new Tuple<TranslationBase,Arinc717ExportWord>(trans, word));
					}
				}
			}
		}

		public string FrameLayout()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(Collisions());

			sb.AppendLine("Unassigned words are zero padded.");
			sb.AppendLine("");
			sb.AppendLine("1:".PadRight(10, ' ')+"Sync Word");

			if(mTemplate.Arinc717Settings.OutputIncludesInput)
			{
				// With the input stream included, words 2 through InputSubFrameSize are described
				// as one block, and each export index i is printed as i + InputSubFrameSize; for
				// example, a size of 64 turns export word 2 into 66.
				string l = ("2-" + mTemplate.Arinc717Settings.InputSubFrameSize.ToString() + ":").PadRight(10, ' ');
				sb.AppendLine(string.Format("{0}FDR Stream ({1} words)", l, mTemplate.Arinc717Settings.InputSubFrameSize));
			}

			// Starts at 2 because word 1 is the sync word; lookup entries at index 0 or 1, or
			// above OutputSubFrameSize, are not listed here.
			for (int i = 2; i <= mTemplate.Arinc717Settings.OutputSubFrameSize; i++)
			{
				int actWord = i + (mTemplate.Arinc717Settings.OutputIncludesInput ? mTemplate.Arinc717Settings.InputSubFrameSize : 0);

				List<Tuple<TranslationBase, Arinc717ExportWord>> list;
				if(mWordLookup.TryGetValue(i, out list))
				{
					string l = (actWord.ToString() + ":").PadRight(10, ' ');
					foreach (var t in list)
					{
						sb.AppendLine(l + WordDescription(t.Item1, t.Item2));
						// Only the first line for a word shows its number; further parameters
						// sharing the word get a blank 10-character column.
						l = "".PadRight(10, ' ');
					}
				}

				if (mTemplate.Arinc717Settings.TimestampWordIndex == i)
				{
					// The timestamp takes three consecutive words, so index i prints as actWord to
					// actWord+2.
					sb.AppendLine(string.Format("{0}-{1}", actWord, actWord+2).PadRight(10,' ') + "UNIX Timestamp");
				}
			}

			return sb.ToString();
		}

		private string WordDescription(TranslationBase translation, Arinc717ExportWord word)
		{
			var options = translation.Arinc717ExportParameterOptions;

			// Picks one of four formats from whether the word has a WordNumber and whether the
			// rate is one sample: the name alone, the name with the sample, the name with the
			// word, or all three.
			if (!word.WordNumber.HasValue && options.SampleRate == 1)
			{
				return translation.Name;
			}

			if (!word.WordNumber.HasValue && options.SampleRate > 1)
			{
				return string.Format("{0}, Sample {1}", translation.Name, word.SampleNumber);
			}

			if (word.WordNumber.HasValue && options.SampleRate == 1)
			{
				return string.Format("{0}, Word {1}, ", translation.Name, word.WordNumber.Value);
			}

			return string.Format("{0}, Sample {1}, Word {2}, ", translation.Name, word.SampleNumber, word.WordNumber.Value);
		}

		public string Collisions()
		{
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i <= mTemplate.Arinc717Settings.OutputSubFrameSize; i++)
			{
				List<Tuple<TranslationBase, Arinc717ExportWord>> list;
				if (mWordLookup.TryGetValue(i, out list))
				{
					// Holds one slot per bit of a 12-bit word, slot k-1 for bit k, each recording
					// the first translation that claimed it.
					TranslationBase[] bits = new TranslationBase[12];
					List<TranslationBase> errorList = new List<TranslationBase>();
					foreach (var t in list)
					{
						if (i == 0 || i == 1)
						{
							sb.AppendLine("ERROR " + t.Item1.Name + " is using word index 0 or 1 which are reserved.");
						}

						if (mTemplate.Arinc717Settings.TimestampWordIndex != null && i >= mTemplate.Arinc717Settings.TimestampWordIndex && i <= mTemplate.Arinc717Settings.TimestampWordIndex + 2)
						{
							sb.AppendLine("ERROR " + t.Item1.Name + " collides with the UNIX timestamp.");
						}

						// Walks the destination bits inclusively; when a bit is already claimed,
						// the new owner and the earlier owner each join errorList once. For
						// example, A on bits 1-6 and B on bits 5-12 give [B, A].
						for (int k = t.Item2.DestinationLSB; k <= t.Item2.DestinationMSB; k++)
						{
							if (bits[k - 1] == null)
							{
								// Nothing already using
								bits[k - 1] = t.Item1;
							}
							else
							{
								// Collision
								if (!errorList.Contains(t.Item1)) errorList.Add(t.Item1);
								if (!errorList.Contains(bits[k - 1])) errorList.Add(bits[k - 1]);
							}
						}

						if (errorList.Count > 0)
						{
							sb.Append("ERROR word " + i.ToString() + " has collisions: ");
							foreach (var e in errorList)
							{
								sb.Append(e.Name + ";  ");
							}
							sb.AppendLine();
						}
					}
				}
			}
			// Adds two blank lines only when errors were written, so FrameLayout gets an empty
			// prefix when the layout has no errors.
			if (sb.Length > 0)
			{
				sb.AppendLine();
				sb.AppendLine();
			}
			return sb.ToString();
		}

		public string ParameterDescriptions()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("When there are multiple words per sample they are given in least significant to most significant order.");
			foreach (TranslationBase trans in mTemplate.Translations.Values)
			{
				var options = trans.Arinc717ExportParameterOptions;
				if (options.Enabled)
				{
					sb.AppendLine();
					sb.AppendLine(trans.Name);

					string prefix = "";
					// This check is also true for subclasses, so ARINC 429 and 717 translations
					// also get units, a bit count and the decode line.
					if (trans is AnalogTranslation)
					{
						prefix = ("Units: " + ((AnalogTranslation)trans).Units).PadRight(20, ' ');
					}

					sb.Append(prefix + "Sample Rate: " + options.SampleRate.ToString() + "Hz    ");
					if (trans is AnalogTranslation)
					{
						sb.Append(options.BitCount.ToString()+ " bit ");
						sb.AppendLine(options.DataType);
						sb.AppendLine("Decode:  Y = " + options.Offset.ToString("G") + " + " + options.Scale.ToString("G") + "X");
					}
					else
					{
						sb.AppendLine();
					}

					// Sample numbers run from 1 to SampleRate. Within each sample, words print in
					// Words order, and a sample with no matching word prints only its label.
					for (int i = 1; i <= options.SampleRate; i++)
					{
						sb.Append(("Sample " + i.ToString()).PadRight(12, ' '));
						foreach (var w in options.Words)
						{
							if (w.SampleNumber == i)
							{
								int actW = w.WordIndex + (mTemplate.Arinc717Settings.OutputIncludesInput ? mTemplate.Arinc717Settings.InputSubFrameSize : 0);
								sb.Append("[word " + actW.ToString().PadRight(4, ' '));
								sb.Append(string.Format("bits {0}-{1} ({2} total)", w.DestinationLSB, w.DestinationMSB, w.DestinationBitCount));
								sb.Append("]  ");
							}
						}
						sb.AppendLine();
					}
					sb.AppendLine();
				}
			}

			return sb.ToString();
		}
	}
}
