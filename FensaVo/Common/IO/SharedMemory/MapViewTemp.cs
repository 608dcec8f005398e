/*
 * Holds a single IRQ_Request at the start of a stream. Both methods seek to position 0, so each
 * SetRequest overwrites the previous request.
 */
using System.IO;

namespace FensaVo.Common.IO.SharedMemory
{
    public class MapViewTemp
    {
        private Stream m_Stream;
        public MapViewTemp(Stream stream)
        {
            m_Stream = stream;
        }

        public IRQ_Request GetRequest()
        {
            m_Stream.Position = 0;
            return new IRQ_Request(m_Stream);
        }

        public void SetRequest(IRQ_Request irq)
        {
            m_Stream.Position = 0;
            irq.WriteToStream(m_Stream);
        }
    }
}
