using System;

namespace EvviNo {
    public static class CRC16 {
        // CRC-16/CCITT (polynomial 0x1021, MSB first) seeded with 0xFFFF, as the device firmware
        // computes it over its reply frames.
        public static UInt16 crc16_compute (byte[] data, UInt32 size) {
            UInt16 crc = 0xFFFF;
            for (UInt32 i = 0; i < size; i++) {
                crc ^= (UInt16)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++) {
                    crc = (crc & 0x8000) != 0 ? (UInt16)((crc << 1) ^ 0x1021) : (UInt16)(crc << 1);
                }
            }
            return crc;
        }
    }
}
