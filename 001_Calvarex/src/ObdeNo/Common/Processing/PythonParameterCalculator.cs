/*
 * Evaluates a translation's IronPython script to produce a derived parameter over a flight. The
 * constructor creates one engine and script source. CalculateValues walks the data's time span at
 * the script's sample rate and calls CalculateValue at each step. CalculateValue fills a fresh
 * scope with interpolated inputs and the vehicle info, runs the script and reads its "result"
 * variable. The three exception flags persist across calls: once any of them is set, every later
 * call returns null without running the script.
 */
using IronPython.Hosting;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Config;
using Calvarex.ObdeNo.Common.Translations;
using Microsoft.Scripting.Hosting;
using System;

namespace Calvarex.ObdeNo.Common.Processing {
    public class PythonParameterCalculator {
        private string mKey;
        private TranslationBase mTranslation;

        private ScriptEngine mEngine;
        private ScriptSource mScriptSource;

        /// <summary>
        /// The vehicle info which determines vehicle configuration to select correct 
        /// tail number profile.
        /// </summary>
        private ION100 mVehicleInfo;

        /// <summary>
        /// Flag to only throw certain "breaking exceptions" once per session/log creation
        /// </summary>
        private bool mMissingMemberExceptionCaught = false;
        private bool mArgumentNullExceptionCaught = false;
        private bool mSyntaxExceptionCaught = false;

        public PythonParameterCalculator(string key, TranslationBase translation, ION100 ion100) {
            // Without script options there is no script text or input list, so construction fails
            // immediately.
            if (translation.ScriptedParameterOptions == null) {
                throw new ApplicationException("Cannot initialize a PythonParameterCalculator if a Translation does not have any ScriptedParameterOptions.");
            }

            mKey = key;
            mTranslation = translation;

            mEngine = Python.CreateEngine();
            mScriptSource = mEngine.CreateScriptSourceFromString(translation.ScriptedParameterOptions.Script);

            mVehicleInfo = ion100;
        }

        public double? CalculateValue(long timestamp, FlightData2 data) {
            // break early if it encounters an error because the first ones are most likely going to be similar.
            if (mMissingMemberExceptionCaught ||
               mArgumentNullExceptionCaught || mSyntaxExceptionCaught) {
                return null;
            }

            // A fresh scope for each call keeps variables set at the previous timestamp out of
            // this run.
            ScriptScope scope = mEngine.CreateScope();

            double? value = null;

            //If any of the parameters is missing break the whole calculation.
            foreach (ScriptVariableInfo svi in mTranslation.ScriptedParameterOptions.InputParameters) {
                // Each input is read by its key at this timestamp and exposed to the script under
                // its alias. A single missing input makes the whole sample null.
                double? tempValue = data.GetInterpolatedValue(svi.Key, timestamp);

                if (tempValue == null) {
                    return null;
                }

                scope.SetVariable(svi.Alias, tempValue);
            }

            // Pass the whole vehicle info to the scope.
            scope.SetVariable("VehicleInfo", mVehicleInfo);

            try {
                mScriptSource.Execute(scope);
                // The script must assign a variable named result. Both running the script and
                // reading result sit inside the try, so the three listed exception types are
                // caught here.
                value = scope.GetVariable("result");
            } catch (MissingMemberException mme) {
                // Each error kind is logged only on its first occurrence, and its flag also
                // short-circuits later calls at the top of CalculateValue.
                if (!mMissingMemberExceptionCaught) {
                    mMissingMemberExceptionCaught = true;
                    Logger.ErrorEx("PythonScript MissingMember: ", mme);
                }
            } catch (ArgumentNullException ane) {
                if (!mArgumentNullExceptionCaught) {
                    mArgumentNullExceptionCaught = true;
                    Logger.ErrorEx("PythonScript ArgumentNull: ", ane);
                }
            } catch (Microsoft.Scripting.SyntaxErrorException se) {
                if (!mSyntaxExceptionCaught) {
                    mSyntaxExceptionCaught = true;
                    Logger.ErrorEx("PythonScript SyntaxException: ", se);
                }
            }

            return value;
        }

        public void CalculateValues(FlightData2 data) {
            string sectionName = "Scripted_" + mKey;

            // This is the step in milliseconds, so a sample rate of 4 gives 250 ms.
            double sampleDeltaTime = 1000.0 / mTranslation.ScriptedParameterOptions.SampleRate;

            double currentDeltaTime = 0.0;

            // Each timestamp is the start time plus an accumulated double offset, so fractional
            // steps do not add up truncation. At 3 Hz the offsets are 0, 333 and 666 ms. EndTime
            // itself is included when a step lands on it.
            for (long timestamp = data.StartTime; timestamp <= data.EndTime; currentDeltaTime += sampleDeltaTime, timestamp = data.StartTime + (long)currentDeltaTime) {
                double? value = CalculateValue(timestamp, data);

                // The result is added even when it is null.
                data.AddValue(sectionName, mKey, timestamp, value);
            }
        }
    }
}
