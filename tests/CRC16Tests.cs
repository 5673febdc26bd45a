/*
 * Checks that crc16_compute gives 0x29B1 for the ASCII check string "123456789" and ignores any
 * bytes past the size it is given.
 */
using System.Text;
using Xunit;

namespace EvviNo {
    public class CRC16Tests {
        [Fact]
        public void ComputesCcittSeededWithFFFFOverTheFirstSizeBytes () {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x29B1, CRC16.crc16_compute(check, 9));

            byte[] frame = Encoding.ASCII.GetBytes("123456789AB");
            Assert.Equal(0x29B1, CRC16.crc16_compute(frame, 9));
        }
    }
}
