/*
 * Flags a raw file whose length is not a whole number of ObdeNoParser.MESSAGE_SIZE messages.
 */
using System;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class LogWriterInspection : Inspection
    {
        public override void InspectRawFile(byte[] bytes)
        {
            // multiples of 32 bytes long
            if(bytes.Length % ObdeNoParser.MESSAGE_SIZE != 0)
            {
                // MinValue marks an unknown time; QualityInspector's handler replaces it with the
                // current UTC time.
                OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.SIZE_MISMATCH,
                    "File was "+bytes.Length + " bytes in size, which is not a multiple of 32 bytes.",
                    DateTime.MinValue));
            }
        }
    }
}
