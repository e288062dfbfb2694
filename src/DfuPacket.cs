namespace RunWatch
{
    /// <summary>
    /// Builds the byte packets of the firmware upgrade exchange from one IntelHexInputStream.
    /// calculateBinSizeAndCrc must run on that stream first: without it the start packet carries -1
    /// as the size, and the init packet throws from getCrc.
    /// </summary>
    class DfuPacket
    {
        const int
            DFU_INVALID_PACKET = 0,
            DFU_INIT_PACKET = 1,
            DFU_START_DATA_PACKET = 2,
            DFU_DATA_PACKET = 3,
    	    DFU_STOP_DATA_PACKET = 4,
    	    DFU_ACK_PACKET = 5,
    	    DFU_FORCE_BOOTLOADER_PACKET = 0xA5;

    	private IntelHexInputStream _cpAppImageInputStream;

        public DfuPacket(IntelHexInputStream cpAppImageInputStream)
        {
            _cpAppImageInputStream = cpAppImageInputStream;
        }

        /**
         * Fills a data buffer with a force bootloader packet
         *
         * @param pPacketBuf - The data buffer to fill.
         * @returns The number of bytes in the packet.
         */
        public int getForceBootloaderPacket(byte[] pPacketBuf, int offset)
        {
            // Unlike the other packets, this type is written as a single byte, not a four-byte
            // little-endian word.
            int packetType = DFU_FORCE_BOOTLOADER_PACKET;

            if (pPacketBuf.Length < 1) {
                return 0; // insufficient buffer
            }

    	    pPacketBuf[offset++] = (byte)packetType;

    	    return 1;
        }

    	/**
    	 * Fills a data buffer with the start data packet for the upgrade process.
    	 *
    	 * @param pPacketBuf - The data buffer to fill.
    	 * @returns The number of bytes in the packet.
    	 */
    	public int getStartDataPacket(byte[] pPacketBuf, int offset) 
        {
    		int packetType = DFU_START_DATA_PACKET;
    	
    		if (pPacketBuf.Length < 8) {
    			return 0; // insufficient buffer
    		}

    		// Layout: 4-byte type, then 4-byte image size, both little endian. The size includes
    		// the zero padding that rounds it up to a multiple of 4.
    		offset += writeFourBytesLittleEndian(packetType, pPacketBuf, offset);
    		offset += writeFourBytesLittleEndian(_cpAppImageInputStream.getAppImageBinSize(), pPacketBuf, offset);

    		return 8;
    	}

    	/**
    	 * Fills a data buffer with the init data packet for the upgrade process.
    	 *
    	 * @param pPacketBuf - The data buffer to fill.
    	 * @returns The number of bytes in the packet.
    	 */
    	public int getInitPacket(byte[] pPacketBuf, int offset) 
        {
    		int packetType = DFU_INIT_PACKET;

    		if (pPacketBuf.Length < 6) {
    			return 0; // insufficient buffer
    		}

    		// Layout: 4-byte type followed by the 2-byte CRC of the padded image, 6 bytes in all.
    		offset += writeFourBytesLittleEndian(packetType, pPacketBuf, offset);
    		offset += writeTwoBytesLittleEndian(_cpAppImageInputStream.getCrc(), pPacketBuf, offset);

    		return 6;
    	}

    	/**
    	 * Fills a data buffer with a data packet.
    	 *
    	 * @param pPacketBuf
    	 *            - The data buffer to fill.
    	 * @param maxLen
    	 *            - The maximum size of the payload of the packet.
    	 * @return The number of bytes in the packet.
    	 */
    	public int getDataPacket(byte[] pPacketBuf, int offset, int maxLen) 
        {
    		int packetType = DFU_DATA_PACKET;
    		
    		if (pPacketBuf.Length < maxLen) {
    			return 0; // insufficient buffer
    		}
    		
    		offset += writeFourBytesLittleEndian(packetType, pPacketBuf, offset);

    		// The payload is read from the shared stream, so each call moves it forward. Once the
    		// image is used up, the result is 4, the type word alone.
    		int bytesRead = _cpAppImageInputStream.readPacket(pPacketBuf, offset, maxLen - 4);
    		
    		return bytesRead + 4;
    	}

    	/**
    	 * Fills a data buffer with the stop data packet for the upgrade process.
    	 *
    	 * @param pPacketBuf - The data buffer to fill.
    	 * @returns The number of bytes in the packet.
    	 */
    	public int getStopDataPacket(byte[] pPacketBuf, int offset) 
        {
    		int packetType = DFU_STOP_DATA_PACKET;
    	
    		if (pPacketBuf.Length < 4) {
    			return 0; // insufficient buffer
    		}
    	
    		offset += writeFourBytesLittleEndian(packetType, pPacketBuf, offset);

    		return 4;
    	}

    	/**
    	 * Writes a 4-byte integer in little endian format to a buffer.
    	 *
    	 * @param buffer The buffer to write.
    	 * @param integerToWrite The integer to write into the buffer..
    	 * @param offset The offset to write at.
    	 * @returns The number of bytes written (should always be 4).
    	 */
    	public static int writeFourBytesLittleEndian(int integerToWrite, byte[] pBuffer, int offset) 
        {
    		// Writes nothing and returns 0 when fewer than 4 bytes remain after offset. A caller
    		// that adds the result to offset then stays where it was.
    		if (pBuffer.Length < offset + 4) {
    			return 0; // insufficient buffer
    		}

    		// Lowest byte first: 0x00012345 is written as 45 23 01 00.
    		pBuffer[offset++] = (byte)((integerToWrite >> 0) & 0xFF);
    		pBuffer[offset++] = (byte)((integerToWrite >> 8) & 0xFF);
    		pBuffer[offset++] = (byte)((integerToWrite >> 16) & 0xFF);
    		pBuffer[offset++] = (byte)((integerToWrite >> 24) & 0xFF);

    		return 4;
    	}

    	/**
    	 * Writes a 2-byte integer in little endian format to a buffer.
    	 *
    	 * @param buffer The buffer to write.
    	 * @param integerToWrite The integer to write into the buffer..
    	 * @param offset The offset to write at.
    	 * @returns The number of bytes written (should always be 2).
    	 */
    	public static int writeTwoBytesLittleEndian(int integerToWrite, byte[] pBuffer, int offset) 
        {
    		if (pBuffer.Length < offset + 2) {
    			return 0; // insufficient buffer
    		}

    		pBuffer[offset++] = (byte)((integerToWrite >> 0) & 0xFF);
    		pBuffer[offset++] = (byte)((integerToWrite >> 8) & 0xFF);

    		return 2;
    	}

        /**
         * Get app image bin size
         * 
         * @returns The app image bin size
         */
        public int getAppImageBinSize()
        {
            return _cpAppImageInputStream.getAppImageBinSize();
        }
    }
}
