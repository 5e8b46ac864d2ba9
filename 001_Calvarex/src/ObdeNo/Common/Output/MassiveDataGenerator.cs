/*
 * Builds a large synthetic FlightData for eight fixed keys and writes it to a file as serialized
 * JSON. Frame i is stamped with the current Unix time in milliseconds plus i, multiplied by 1000.
 * Each frame adds one random value in [0, 40) per key, all appended to a single FlightData.
 */
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calvarex.ObdeNo.Common.Output
{
    public class MassiveDataGenerator
    {
        public void SaveAsFile(string path, int frame_count)
        {
            // With a fixed seed the values repeat between runs, though the timestamps follow the
            // clock.
            System.Random rand = new System.Random(23);

            for (int i = 0; i < frame_count; i++)
            {
                long frame_step = i + (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
                frame_step *= 1000L;
                AddData("GPS_CALVAREX", frame_step, rand.NextDouble() * 40);
                AddData("GPS_LON", frame_step, rand.NextDouble() * 40);
                AddData("GPS_ALT", frame_step, rand.NextDouble() * 40);
                AddData("GPS_SPD", frame_step, rand.NextDouble() * 40);
                AddData("GPS_TRK", frame_step, rand.NextDouble() * 40);
                AddData("IMU_PITCH", frame_step, rand.NextDouble() * 40);
                AddData("IMU_ROLL", frame_step, rand.NextDouble() * 40);
                AddData("IMU_HEAD_T", frame_step, rand.NextDouble() * 40);
            }

            string text = JsonConvert.SerializeObject(flight_data_);
            File.WriteAllText(path, text);
        }

        private void AddData(string key, long timestamp, double value)
        {
            if (!flight_data_.Data.ContainsKey(key))
                flight_data_.Data.Add(key, new List<DataPair>());
            flight_data_.Data[key].Add(new DataPair(timestamp, value));
        }

        /// <summary>
        /// Kept on the instance, so a second SaveAsFile call writes the earlier frames again along
        /// with the new ones.
        /// </summary>
        FlightData flight_data_ = new FlightData();
    }
}
