/*
 * Tests ByteQueue, a fixed-size byte buffer read from the front and written at the back. It also
 * tests MapViewQueue and MapViewTemp, which store IRQ_Request values in a memory-mapped view. The
 * ByteQueue tests check typed writes and reads, and peeks at offsets from the read position. They
 * also check compaction when the tail runs short, refusal when full, copying into another queue,
 * and the exceptions on bad input. The map tests build a file-backed view and trace where each
 * request lands, including wrap-around to the head.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using FensaVo.Common.IO.SharedMemory;
using FensaVo.Network;
using Xunit;

namespace FensaVo.Tests
{
    public class QueueTests
    {
        [Fact]
        public void ByteQueue_TypedWritesReadBack()
        {
            var q = new ByteQueue(256, false);
            Assert.True(q.Write(123456789L));
            Assert.True(q.Write(-5));
            Assert.True(q.Write((ushort)65000));
            Assert.True(q.Write(1.25f));
            Assert.True(q.Write(true));
            // The Length sum below counts 10 bytes for this text, its nine UTF-8 bytes plus one.
            // It counts 8 for "ladder" from WriteString2, six bytes plus two.
            Assert.True(q.WriteString1("机器人"));
            Assert.True(q.WriteString2("ladder", Encoding.ASCII));
            Assert.True(q.Write(new byte[] { 1, 2, 3 }, 0, 3));
            // 8 + 4 + 2 + 4 + 1 + 10 + 8 + 3 = 40 bytes: long, int, ushort, float, bool, the two
            // strings and the three raw bytes.
            Assert.Equal(8 + 4 + 2 + 4 + 1 + 10 + 8 + 3, q.Length);

            // Peek offsets are relative to the read position and consume nothing: 0 for the long,
            // 8 for the int, 12 for the ushort, 14 for the float.
            Assert.Equal(123456789L, q.PeekLong64(0));
            Assert.Equal(-5, q.PeekInt32(8));
            Assert.Equal(65000, q.PeekUshort(12));
            Assert.Equal(1.25f, q.PeekFloat(14));
            Assert.Equal(123456789L, q.ReadLong64());
            Assert.Equal(-5, q.ReadInt32());
            Assert.Equal(65000, q.ReadUShort());
            Assert.Equal(1.25f, q.ReadFloat());
            Assert.True(q.ReadBool());
            Assert.Equal("机器人", q.ReadString1(Encoding.UTF8));
            Assert.Equal("ladder", q.ReadString2(Encoding.ASCII));
            q.SkipBytes(1);
            Assert.Equal(new byte[] { 2, 3 }, q.ReadBytes(2));
            // Once everything is read, Length and ReadPosition are both 0, so an emptied queue
            // starts again at the front.
            Assert.Equal(0, q.Length);
            Assert.Equal(0, q.ReadPosition);
            q.Dispose();
        }

        [Fact]
        public void ByteQueue_CompactsWhenTheTailRunsShort_AndRefusesWhenFull()
        {
            var q = new ByteQueue(16, false);
            // Trace: 12 bytes are written and 8 skipped, leaving 4 unread at 8..12 and only 4 free
            // at the tail. The next 8 bytes don't fit there, so the 4 unread bytes move to the
            // front first. That gives read position 0, and after 4 + 8, write position and length
            // of 12.
            Assert.True(q.Write(new byte[12], 0, 12));
            q.SkipBytes(8);
            Assert.True(q.Write(new byte[] { 7, 8, 9, 10, 11, 12, 13, 14 }, 0, 8));
            Assert.Equal(0, q.ReadPosition);
            Assert.Equal(12, q.WritePosition);
            Assert.Equal(12, q.Length);
            // With 12 of 16 bytes used, 5 more don't fit, so Write returns false and leaves the
            // length unchanged.
            Assert.False(q.Write(new byte[5], 0, 5));
            Assert.Equal(12, q.Length);
            // This queue works over 16 bytes starting at offset 8 of a 32-byte array, so
            // WritePosition_Abs counts from the start of the array.
            var target = new ByteQueue(new byte[32], 8, 16, false);
            Assert.True(target.Write(new byte[] { 1, 2, 3 }, 0, 3));
            // Copies 6 bytes, the four zeros still unread in q then 7 and 8, after the 3 already
            // in target. The absolute write position becomes 8 + 9.
            Assert.Equal(6, q.CopyTo(target, 6));
            Assert.Equal(8 + 9, target.WritePosition_Abs);
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 7, 8 }, target.ReadBytes(9));
            q.Dispose();
        }

        [Fact]
        public void ByteQueue_ErrorPaths()
        {
            var q = new ByteQueue(32, false);
            // Reads on an empty queue throw, while the ReadBytes forms below return null or 0
            // instead.
            Assert.Throws<ArgumentOutOfRangeException>(() => q.ReadByte());
            Assert.Throws<ArgumentOutOfRangeException>(() => q.ReadInt32());
            Assert.Throws<ArgumentNullException>(() => q.Write(""));
            Assert.Throws<ArgumentNullException>(() => q.Write((byte[])null, 0, 1));
            Assert.Null(q.ReadBytes(4));
            Assert.Equal(0, q.ReadBytes(new byte[4], 0, 4));
            q.Write(7);
            // Only one 4-byte int is queued, so skipping 5, peeking an int at offset 2 and copying
            // 5 into another queue all run past the data.
            Assert.Throws<ArgumentOutOfRangeException>(() => q.SkipBytes(5));
            Assert.Throws<ArgumentException>(() => q.PeekInt32(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => q.CopyTo(new ByteQueue(8, false), 5));
            Assert.Equal(7, q.ReadInt32());
            q.Write((ushort)9);
            // After the ushort write only 2 bytes are queued, too few for an int.
            Assert.Throws<ArgumentOutOfRangeException>(() => q.ReadInt32());
            Assert.Throws<ArgumentOutOfRangeException>(() => q.ReadBytes2(new byte[4], 0));
            q.Dispose();
        }

        private static Stream MappedView(int size)
        {
            // a file-backed map: Mono cannot create an unnamed one
            var file = MemoryMappedFile.CreateFromFile(Path.Combine(TestHelper.TempDir(), "map"), FileMode.Create, null, size);
            return file.CreateViewStream();
        }

        [Fact]
        public void MapViewQueue_InOrder_EmptyGivesDefault_WrapsToTheHead()
        {
            using (var view = MappedView(64))
            {
                // The queue uses the first 40 bytes of the 64-byte view. Its header takes 18
                // bytes, so the first request starts at 18.
                var q = new MapViewQueue(view, 40);
                // Dequeue on an empty queue gives default(IRQ_Request), whose Args is null.
                Assert.Null(q.Dequeue().Args);
                // Each stored request takes its args plus 4 bytes: 2 + 4 = 6 here, 1 + 4 = 5 for
                // the next, and 6 + 4 = 10 for the one that wraps.
                q.Enqueue(new IRQ_Request(1, new byte[] { 1, 2 }));
                q.Enqueue(new IRQ_Request(2, new byte[] { 3 }));
                Assert.Equal(1, q.Dequeue().CmdID);
                var second = q.Dequeue();
                Assert.Equal(2, second.CmdID);
                Assert.Equal(new byte[] { 3 }, second.Args);
                Assert.Equal(default(IRQ_Request), q.Dequeue());
                // the header takes 18 bytes and the two requests 6 and 5: a 10-byte request (and its
                // 2 spare bytes) passes the size of 40 and goes back to the head
                q.Enqueue(new IRQ_Request(3, new byte[6]));
                Assert.Equal(18 + 10, q.GetWriteIndex());
                var wrapped = q.Dequeue();
                Assert.Equal(3, wrapped.CmdID);
                Assert.Equal(6, wrapped.Args.Length);
                Assert.Equal(default(IRQ_Request), q.Dequeue());
            }
        }

        [Fact]
        public void MapViewQueue_WrapKeepsTheUnreadRequests_AndRefusesToOverwriteThem()
        {
            using (var view = MappedView(64))
            {
                var q = new MapViewQueue(view, 40);
                q.Enqueue(new IRQ_Request(1, new byte[8]));    // 18..30
                q.Enqueue(new IRQ_Request(2, new byte[] { 5 })); // 30..35
                Assert.Equal(1, q.Dequeue().CmdID);
                // 2 is still unread when the writer goes back to the head
                q.Enqueue(new IRQ_Request(3, new byte[2]));    // 18..24
                // Request 4 would take 24..30 plus 2 spare bytes, reaching into unread request 2.
                // Enqueue throws FileMapIOException instead of overwriting it.
                Assert.Throws<FileMapIOException>(() => q.Enqueue(new IRQ_Request(4, new byte[2])));
                // Reading stays in order across the wrap: request 2 at the tail first, then
                // request 3 at the head.
                Assert.Equal(2, q.Dequeue().CmdID);
                Assert.Equal(3, q.Dequeue().CmdID);
                Assert.Equal(default(IRQ_Request), q.Dequeue());
            }
        }

        [Fact]
        public void MapViewTemp_HoldsOneRequest()
        {
            using (var view = MappedView(32))
            {
                // MapViewTemp holds a single request. Its Length here is 7, the 3 args plus 4, the
                // same overhead per request as in the queue.
                var temp = new MapViewTemp(view);
                temp.SetRequest(new IRQ_Request(1025, new byte[] { 9, 8, 7 }));
                var irq = temp.GetRequest();
                Assert.Equal(1025, irq.CmdID);
                Assert.Equal(new byte[] { 9, 8, 7 }, irq.Args);
                Assert.Equal(7, irq.Length);
            }
        }
    }
}
