/*
 * Defines an empty SVG command type and a path whose command list stays empty, because the
 * constructor ignores its string.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.Common.Utilities.Graphics
{
    class SVGCommand
    {
        public SVGCommand()
        {
        }
    }

    class SVGPath
    {
        public List<SVGCommand> Commands = new List<SVGCommand>();

        public SVGPath(String path)
        {
        }
    }
}
