/*
 * Reads an Intel HEX text file and serves the bytes of its data records as one continuous binary
 * image. calculateBinSizeAndCrc must run first: it walks every record once and totals the data
 * length and a 16-bit CRC. It then pads both to a multiple of four with zero bytes, rewinds the
 * file and resets the read state. readPacket then streams the same bytes, with the same zero
 * padding at the end, in chunks of the caller's size. readLine parses and checks one record at a
 * time into a 16-byte buffer that both passes share.
 */
using System;
using System.IO;

namespace RunWatch
{
    /// <summary>
    /// Thrown for a missing colon, an oversized record, a bad checksum, or end of file while
    /// skipping characters.
    /// </summary>
    class IntelHexFileValidationException : Exception
    {
        public IntelHexFileValidationException(string message)
            : base(message)
        {
        }
    }

    public class IntelHexInputStream
    {
        private const int LINE_LENGTH = 16;
        /// <summary>
        /// -1 until calculateBinSizeAndCrc has run; getAppImageBinSize returns it without the check
        /// that getCrc makes.
        /// </summary>
        private int _appImageBinSize = -1;
        private int _appImageBinCrc = -1;
        private int _appImageRomStartAddress = -1;
        private int _fileBufferReadSize = -1;

	    public FileStream _appImageBinFileStream;
    	/// <summary>
    	/// Holds the data of the current record. _localPos is the next byte readPacket hands out,
    	/// and _size is the number of valid bytes in the buffer.
    	/// </summary>
    	private byte[] _localBuf;
    	private int _localPos;
    	private int _pos;
    	private int _size;
    	/// <summary>
    	/// Running total of the record bytes readPacket has fetched, used to size the final zero
    	/// padding.
    	/// </summary>
    	private int _bytesRead;
    	private int _readLineCurrLineNumber;

    	public IntelHexInputStream(string filepath)
        {
            _appImageBinFileStream = File.OpenRead(filepath);
			
			_localBuf = new byte[LINE_LENGTH];
			_localPos = LINE_LENGTH;
			_size = _localBuf.Length;
        }
        
        // http://en.wikipedia.org/wiki/Cyclic_redundancy_check
        private int _computeCrc16 (byte[] pData, int size, int crcInit)
        {
            int i;
            int crc = crcInit;

            for (i = 0; i < size; i++)
            {
                crc = ((crc << 8) & 0xFFFF) | ((crc >> 8) & 0xFF);
                crc &= 0xFFFF;
                crc ^= (pData[i] & 0xFF);
                crc &= 0xFFFF;
                crc ^= (((crc & 0xFF) >> 4) & 0x0F);
				crc &= 0xFFFF;
                crc ^= ((((crc << 8) & 0xFFFF) << 4) & 0xFFFF);
                crc &= 0xFFFF;
                crc ^= ((((crc & 0xFF) << 4) << 1) & 0xFFFF);
				crc &= 0xFFFF;
            }
            return crc;
        }

		public void calculateBinSizeAndCrc()
        {
            int binImageSize = 0;  // header size not included
			int binImageCrc = 0xFFFF;

            while ((_bytesRead = readLine()) > 0)
            {
				binImageSize += _bytesRead;
                binImageCrc = _computeCrc16(_localBuf, _bytesRead, binImageCrc);
            }
			
			// Worked example: 37 data bytes give 37 & 3 = 1, so 3 zero bytes are added to the CRC
			// and to the size, which becomes 40. readPacket pads in the same way, so the size sent
			// and the bytes streamed agree.
			int remainer = binImageSize & 0x3;
			
			if (remainer != 0)
			{
				byte[] zeroBytes = new byte[] {0, 0, 0, 0};
				int zeros = 4 - remainer;
				binImageSize += zeros;
				binImageCrc = _computeCrc16(zeroBytes, zeros, binImageCrc);
			}
			
			_appImageBinSize = binImageSize;
			_appImageBinCrc = binImageCrc;
			
			// The end record left _pos at -1, and readLine returns 0 immediately while _pos stays
			// -1, so without this reset readPacket would get no data.
			_appImageBinFileStream.Seek(0, SeekOrigin.Begin); // reset
			
			_localPos = 0;
			_pos = 0;
			_size = 0;
			_bytesRead = 0;
			_readLineCurrLineNumber = 0;
        }
        
        public int getCrc()
        {
			if (_appImageBinCrc == -1) 
			{
				throw new IOException("Invoke calculateBinSizeAndCrc() first");
			}
			
            return _appImageBinCrc;
        }
		
		// return with 0 for EOF
		public int readPacket(byte[] buffer, int offset, int maxLen) 
		{
			int bytesCopied = 0;
			while (bytesCopied < maxLen) 
			{
				if (_localPos < _size) 
				{
					buffer[offset + bytesCopied] = _localBuf[_localPos];
					bytesCopied++;
					_localPos++;
				}
				else 
				{
					// Fetches the next record once the buffer is used up. Because every record is
					// counted, the padding below matches the padding in calculateBinSizeAndCrc.
					_bytesRead += _size = readLine();

					if (_size == 0) 
					{
						int remainer = _bytesRead & 0x3;
						
						if (remainer == 0) 
						{
							break;
						}
						
						int zeros = 4 - remainer;
						_bytesRead += zeros;
			
						// The zeros are handed out as one more record, so no packet holds more than
						// maxLen bytes; the next call copies what does not fit in this one.
						Array.Clear(_localBuf, 0, zeros);
						_size = zeros;
						_localPos = 0;
					} 
				}	
			}
			
			return bytesCopied;
		}
		
		public int getAppImageBinSize()
		{
			return _appImageBinSize;
		}
    	
    	// return line length
    	private int readLine()
    	{
    		// The end record sets _pos to -1, so every later call reports end of data without
    		// touching the file.
    		if (_pos == -1)
    		{
    			// EOF
    			return 0;
    		}
    		
            int dataLength = 0;

    		int colonFound = 0;
    		
			int dataByte = 0;
			
			int checksumCalculated = 0;
			int checksum = 0;
			int recordType = 0;
    	
    		do
    		{
				_readLineCurrLineNumber++;
				
			    // Skips any CR or LF between records before checking for the colon.
			    do
			    {
        			colonFound = _appImageBinFileStream.ReadByte();
        			_pos++;
    		    } while (colonFound == 0x0A || colonFound == 0x0D);
        			
        	    checksumCalculated = 0;
				
        		_checkColon(colonFound);
        		
        		dataLength = _getByteFrom2AsciiChar();
        		if (dataLength > LINE_LENGTH) {
        			throw new IntelHexFileValidationException(".hex contains a line of size = " + dataLength + " which is greater than supported = " + LINE_LENGTH + " (line number = " + _readLineCurrLineNumber + ", pos = " + _pos + ")");
        		}
        		checksumCalculated += dataLength;
        		_pos += 2;					
        		
        		var addressHigh = _getByteFrom2AsciiChar();
        		checksumCalculated += addressHigh;
        		
        		var addressLow = _getByteFrom2AsciiChar();
        		checksumCalculated += addressLow;
        		_pos += 4;
        		
        		recordType = _getByteFrom2AsciiChar();
        		checksumCalculated += recordType;
        		_pos += 2;
        		
            	// Types 2, 3, 4 and any unknown type leave the switch and skip their data and
            	// checksum characters. Addresses only enter the checksum and never decide where
            	// data goes.
            	switch(recordType)
            	{
            	case 1:
            		// end, discard
            		_pos = -1;
            		return 0;
            	case 2:
            		// unsupported
            		break;
            	case 3:
            		// unsupported
            		break;
            	case 4:
            		// unsupported
            		break;
            	// In a do-while loop, continue jumps to the loop condition; recordType 0 ends the
            	// loop, which leads to the data read below.
            	case 0:
            		// data, read below
            		continue;
            	}
            	  
        		_pos += _skipChars(dataLength * 2 + 2);
        		
			} while (recordType != 0);
			
			// (recordType == 0)
    		
    		for (var i = 0; i < _localBuf.Length && i < dataLength; i++)
    		{
    			dataByte = _getByteFrom2AsciiChar();
    			_pos += 2;
    			
    			_localBuf[i] = (byte)dataByte;
    			
    			checksumCalculated += dataByte;
    		}
    		
    		// Worked example: bytes summing to 0x1F3 keep 0xF3, which inverts to 0x0C, and adding
    		// one gives 0x0D. A low byte of 0 gives 0x100, which the next mask turns back into 0.
    		checksumCalculated &= 0xFF;
    		checksumCalculated = (~checksumCalculated & 0xFF) + 1;
    		checksumCalculated &= 0xFF;
    		checksum = _getByteFrom2AsciiChar();
    		_pos += 2;
    		
    		if (checksumCalculated != checksum) {
    			throw new IntelHexFileValidationException(".hex contains invalid checksum : calculated = " + checksumCalculated 
                    + ", expected = " + checksum + " (line number = " + _readLineCurrLineNumber + ", pos = " + _pos + ")");
    		}
    		
            _localPos = 0;
            
    		return dataLength;
    	}

		private void _checkColon (int colon) 
		{
		    if(colon != 0x3A) 
		    {
		        throw new IntelHexFileValidationException("Not a HEX file");
		    }
		}
		
		private int _getByteFrom2AsciiChar ()
		{
			var first = _asciiToInt(_appImageBinFileStream.ReadByte());
			var second = _asciiToInt(_appImageBinFileStream.ReadByte());
			
			return (first << 4) | second;
		}
		
		/// <summary>
		/// Maps the characters 0 to 9 and A to F to the values 0 to 15. Anything below the
		/// character 0, including the -1 that ReadByte returns at end of file, gives -1.
		/// </summary>
		private int _asciiToInt (int ascii) 
		{
			if (ascii >= 0x41) {
				return (ascii - 0x37);
			}
			else if (ascii >= 0x30) {
				return (ascii - 0x30);
			}
			else {
				return (-1);
			}
		}
		
		private int _skipChars (int num)
		{
			var skipped = 0;
			
			for (var i = 0; i < num; i++) 
			{
				if (_appImageBinFileStream.ReadByte() == -1)
				{
					throw new IntelHexFileValidationException("Reaches EOF when skipping " + num + " chars.");
				}
				
				skipped++;
			}
			
			return skipped;
		}
    }
}
