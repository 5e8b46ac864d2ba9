using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Processing
{
	public class Arinc429BurstAligner
	{
		TranslationTemplate mTemplate;

		public Arinc429BurstAligner(TranslationTemplate template)
		{
			mTemplate = template;
		}

		/// <summary>
		/// Channel A is handled as channel 1 and channel B as channel 2, as the words number their
		/// buses, one pass per alignment option.
		/// </summary>
		public void Align(List<Arinc429Word> words)
		{

			foreach(var setting in mTemplate.Arinc429ChannelA.BurstAlignmentOptions)
			{
				AlignForChannel(words, 1, setting);
			}

			foreach(var setting in mTemplate.Arinc429ChannelB.BurstAlignmentOptions)
			{
				AlignForChannel(words, 2, setting);
			}
		}

		private void AlignForChannel(List<Arinc429Word> words, int channel, Arinc429BurstAlignmentOptions options)
		{
			Arinc429Word primary = null;
			// Relies on list order: each word takes the timestamp of the most recent index-label
			// word before it on the same channel.
			foreach(var word in words)
			{
				if(word.Channel != channel)
				{ //We're not on the right channel...
					continue;
				}

				if(word.Label == options.IndexLabel)
				{
					primary = word;
				} 
				else if(primary != null)
				{ //We found the label we care about, and we've seen the indexer, so align the times.
					// Words before the first index word keep their own timestamps.
					word.Timestamp = primary.Timestamp;
				}
			}
		}

	}
}
