/*
 * Frames byte payloads over a serial port. Each frame is a start byte, then the payload followed
 * by its CRC-16 high byte first, then an end byte; any start, end or escape byte inside is sent as
 * the escape byte followed by the value XOR 0x20. Send builds and writes one frame. Receive reads
 * one byte at a time and keeps its parsing state in fields, so a frame begun in one call is
 * completed in a later one. Failures during receive are reported through ConnectionUpdate.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Management;
using System.Security.Cryptography;
using static System.BitConverter;
using static System.Diagnostics.Trace;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Linq;
using System.Runtime;

using Checksum;

namespace Modbus
{
    public class SerialFrame : SerialPort
    {
        /// <summary>
        /// Holds the unescaped payload and its two CRC bytes for the frame being assembled;
        /// RxBufferIndex is the count so far.
        /// </summary>
        byte[] RxBuffer = new byte[RX_FRAME_LENGTH];
        int RxBufferIndex;
        bool RxBufferSOF;
        bool EscNextByte;
        CRC crc16;

    public const byte START_OF_FRAME      = 0xF7;
    public const byte END_OF_FRAME        = 0x7F;
    public const byte ESC                 = 0xF6;
    public const byte ESC_XOR             = 0x20;
    public const int  RX_FRAME_LENGTH     = 512;

    public event Action<ModbusClient.COM_Description> ConnectionUpdate;
    public void OnConnectionChanged(ModbusClient.COM_Description description)
    {
        ConnectionUpdate?.Invoke(description);
    }

    public SerialFrame():base()
    {
            // Polynomial 0x1021 with zero initial value, no reflection and no final XOR; Send and
            // Receive must use the same settings.
            crc16 = new CRC(16, 0x1021, 0, false, false, 0);
            this.DtrEnable = true;
            this.RtsEnable = true;
    }

    /// <summary>
    /// Drops any partial frame; the next bytes are ignored until a start byte.
    /// </summary>
    private void ResetRxBuffer()
    {
        RxBufferIndex = 0;
        RxBufferSOF = false;
        EscNextByte = false;
    }
    /// <summary>
    /// Returns the payload length copied into data, or 0 on timeout, bad CRC, a payload longer than
    /// data_length, or an error. The stopwatch restarts after every byte read, so timeout_ms bounds
    /// the silence between bytes rather than the whole call.
    /// </summary>
    public int Receive(byte[] data, int data_length, int timeout_ms)
    {
        byte[] tempBuffer = new byte[1]; 
        Stopwatch receiveWatch = new Stopwatch();
        receiveWatch.Start();

        try
        {
            while ((BytesToRead > 0) || (receiveWatch.ElapsedMilliseconds < timeout_ms))
            {
                if (RxBufferIndex < RX_FRAME_LENGTH)
                {

                    try
                    {
                        if (BytesToRead > 0)
                        {
                            if (Read(tempBuffer, 0, 1) != 0)
                            {
                                byte b = tempBuffer[0];
                                switch (b)
                                {
                                    // The escape byte itself is not stored; the next data byte is
                                    // XORed with 0x20, so F6 D7 gives F7.
                                    case (ESC): // Next byte is escaped, discard this byte greater then max data byte
                                        EscNextByte = true;
                                        break;
                                    case (END_OF_FRAME): // End of frame byte
                                        if (RxBufferSOF)
                                        {

                                            ushort crc = 0;
                                            ushort sent_crc = 0;

                                            crc16.Initialize();
                                            // The last two stored bytes are the CRC: payload 01 03
                                            // with CRC 0x1234 arrives as 01 03 12 34, so sent_crc
                                            // is 0x1234 and the CRC is recomputed over the first
                                            // two bytes.
                                            sent_crc = (ushort)((RxBuffer[RxBufferIndex - 2] << 8) | (RxBuffer[RxBufferIndex - 1]));

                                            // Calculate CRC
                                            RxBufferIndex -= 2;
                                            for (int i = 0; i < RxBufferIndex; i++)
                                            {
                                                crc16.ComputeNext(RxBuffer[i]);
                                            }
                                            crc = (ushort)crc16.GetChecksum();

                                            int recv_length = 0;

                                            // A frame that fails the CRC or does not fit data
                                            // still ends the call with 0 instead of waiting for
                                            // another frame.
                                            if ((RxBufferIndex <= data_length) && (crc == sent_crc))
                                            {
                                                Array.Copy(RxBuffer, 0, data, 0, RxBufferIndex);
                                                recv_length = RxBufferIndex;
                                            }

                                            ResetRxBuffer();
                                            return recv_length;
                                        }
                                        // An end byte with no frame started is ignored.
                                        break;
                                    case (START_OF_FRAME): // Start of frame byte, should reset buffer
                                        // A start byte restarts collection, discarding any partial
                                        // frame.
                                        RxBufferIndex = 0;
                                        RxBufferSOF = true;
                                        break;
                                    default:
                                        // Bytes outside a started frame are dropped.
                                        if (RxBufferSOF)
                                        {
                                            if (EscNextByte)
                                            {
                                                RxBuffer[RxBufferIndex] = Convert.ToByte(tempBuffer[0] ^ ESC_XOR); // Apply ESC_XOR to escape any special chars
                                                EscNextByte = false;
                                            }
                                            else
                                            {
                                                RxBuffer[RxBufferIndex] = tempBuffer[0];
                                            }
                                            RxBufferIndex++;
                                        }
                                        break;
                                }
                                receiveWatch.Restart();
                            }
                            else
                            {
                                if (receiveWatch.ElapsedMilliseconds > timeout_ms)
                                {
                                    OnConnectionChanged(ModbusClient.COM_Description.FAILED_TO_CONNECT);
                                    break;

                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any read or parse error, including an end byte after fewer than two
                        // stored bytes, drops the frame and returns 0.
                        ResetRxBuffer();
                        return 0;                    
                    }


                }
                else
                {
                    // After 512 stored bytes with no end byte the frame is dropped, and the loop
                    // waits for the next start byte.
                    ResetRxBuffer();
                }            
                    
                
        
            }
        }
        catch (Exception er)
        {
            Console.WriteLine(er);
            // Errors outside the inner handler are printed and reported as DISCONNECTED, and 0 is
            // returned.
            OnConnectionChanged(ModbusClient.COM_Description.DISCONNECTED);
        }
        return 0;
    }

    /// <summary>
    /// Returns true only when the port is open and the write succeeded; a closed port sends
    /// nothing.
    /// </summary>
    public bool Send(byte[] data, int data_length)
    {
            byte[] txBuffer; ushort crc = 0; int escchars = 0;
            byte[] buffer = new byte[data_length + 2];
            Array.Copy(data, buffer, data_length); data_length += 2;
            // Calculate CRC
            crc16.Initialize();
            // The CRC runs over the data_length bytes sent, even when data is a longer array.
            for (int i = 0; i < data_length - 2; i++)
            {
                crc16.ComputeNext(data[i]);
            }
            crc = (ushort)crc16.GetChecksum();
            // The CRC is appended high byte first, matching how Receive reads it back.
            buffer[data_length - 2] = (byte)(crc >> 8);
            buffer[data_length - 1] = (byte)(crc);

            // Each special byte takes one extra slot, plus two for the start and end bytes:
            // payload 01 F7 with CRC AB CD needs 4 + 1 + 2 = 7 bytes, sent as F7 01 F6 D7 AB CD
            // 7F.
            escchars  = buffer.Count(x => x == ESC);
            escchars += buffer.Count(x => x == START_OF_FRAME);
            escchars += buffer.Count(x => x == END_OF_FRAME);

        txBuffer = new byte[data_length + escchars + 2];
            int txIndex = 1;

            txBuffer[0] = START_OF_FRAME; // Always start with this byte

            // Send data
            for (int i = 0; i < data_length; i++)
        {
                if ((buffer[i] == START_OF_FRAME) || (buffer[i] == END_OF_FRAME) || (buffer[i] == ESC))
            {
                    txBuffer[txIndex] = ESC; txIndex++;
                    txBuffer[txIndex] = (byte)(buffer[i] ^ ESC_XOR); txIndex++;
                }
            else
            {
                    txBuffer[txIndex] = buffer[i];
                    txIndex++;
                }
            }
            txBuffer[txIndex] = END_OF_FRAME; txIndex++;
            if(this.IsOpen)
            {
                try
                {
                    Write(txBuffer, 0, txIndex);
                }
                catch (Exception)
                {
                    return false;
                }
                
                return true;
        }

            return false;
    }

}};
