/*
 * Records a data problem: the affected parameter names, a start and end time, and a description
 * that is private to the class because it has no access modifier.
 */
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class DataProblem
    {
        public List<string> Parameters = new List<string>();
        public long StartTime;
        public long EndTime;
        string Description;
        
        public DataProblem(IEnumerable<string> parameters, long start, long end, string description)
        {
            Parameters.AddRange(parameters);
            StartTime = start;
            EndTime = end;
            Description = description;
        }
    }
}
