/*
 * Debugger view for HL7 messages. It hides the wrapped message and shows only its full text and
 * its segment collection, read through the interfaces each time the debugger asks.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Integrations;
using System.Collections.Generic;
using System.Diagnostics;

namespace DravaZo.Functions
{
    public class HL7MessageDebuggingProxy
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public IHL7Message BaseType { get; set; }


        public HL7MessageDebuggingProxy(IHL7Message basetype)
        {
            BaseType = basetype;
        }

        public string Text
        {
            get
            {
                return ((IHL7Part)BaseType).Text;
            }
        }

        public ICollection<IHL7Segment> DebugHelperSegments
        {
            get
            {
                return BaseType.GetSegments();
            }
        }
    }
}
