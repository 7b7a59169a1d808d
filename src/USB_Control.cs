/*
 * Talks to a device over a serial port using ASCII command strings and fixed binary layouts.
 * Search_COM_Click tries each port and calls CHECK_ONLINE. An "ONLINE" reply sets Connect_State to
 * "OK" and schedules CONTROL_ONLINE, READ_INPUT_REG and READ_OUTPUT_REG. FixedUpdate then
 * downloads the settings block and a table of up to MAX_REQ request records while the NEED_ flags
 * are set. The write methods upload settings and records back. All exchanges share stream_COM, the
 * TX/RX buffers and the Stream_Busy flag, and the register readers depend on the ARRAY_REQ order
 * and FC values filled in by GET_REQUESTS.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;

public class USB_Control : MonoBehaviour
{
    //Состояние соединения
    public string Connect_State = "NOT";

    //объявление переменных
    private static int i_count = 0;
    /// <summary>
    /// The one port all exchanges use, assigned by Search_COM_Click from Open_port. It is null if
    /// the last open failed.
    /// </summary>
    public System.IO.Ports.SerialPort stream_COM = null;
    /// <summary>
    /// Guards the shared port and buffers. The timed pollers skip their turn while it is set, and
    /// GET_SETTINGS and GET_REQUESTS wait for it in 50 ms steps.
    /// </summary>
    public bool Stream_Busy = false;
    /// <summary>
    /// Outgoing binary data. Send_Msg with a positive count sends that many bytes from offset 0.
    /// </summary>
    public Byte[] TX_DATA_COM = new Byte[2048];
    /// <summary>
    /// Shared receive buffer, overwritten by every read. Each parser reads fixed offsets from it
    /// right after its own Read.
    /// </summary>
    public Byte[] RX_DATA_COM = new Byte[2048];

    /// <summary>
    /// One request record, 16 bytes on the wire. The layout is shared by GET_REQUESTS (parse) and
    /// WRITE_REQUESTS (build).
    /// </summary>
    [System.Serializable]
    public struct MODBUS_TCP_REQ
    {
        public Byte ADR;
        public Byte FC;
        /// <summary>
        /// The int fields travel as 16-bit little-endian values, so bits above 16 are dropped on
        /// upload.
        /// </summary>
        public int ADR_FIRST_REG;
        public int NUMBER_REG;
        public int SET_ATTEMPT;
        public int SET_TIMEOUT;
        public int CLEAR_BUFF;
        public int STATE;
        public Byte CONNECT;
        public Byte ENABLE;
        /// <summary>
        /// One value per register, created as long as the register count when records are parsed;
        /// the register readers fill only as many values as the list holds.
        /// </summary>
        public List<int> REGS;
    };

    /// <summary>
    /// Set true once the matching download has been parsed. Nothing in this class sets them back to
    /// false.
    /// </summary>
    public bool SETTINGS_RECIEVED = false;
    public bool REQ_RECIEVED = false;
    /// <summary>
    /// Set by each GET_REQUESTS that reads a count: true for a count of zero, false otherwise.
    /// </summary>
    public bool REQ_TABLE_EMPTY = false;
    /// <summary>
    /// Number of valid entries at the front of ARRAY_REQ. Loops over the table stop here rather
    /// than at MAX_REQ.
    /// </summary>
    public int COUNT_REQ = 0;
    /// <summary>
    /// Zero-based index of the request the device last reported as active, taken from
    /// CONTROL_ONLINE replies.
    /// </summary>
    public int ACTIVE_REQ = 0;

    /// <summary>
    /// Text forms of the settings block fields, all filled by GET_SETTINGS.
    /// </summary>
    public string IP,
        MASK,
        GATEWAY,
        SPEED,
        STOP_BIT,
        PARITY,
        PERIOD_SP,
        MAC,
        ID,
        REV,
        Name_Device,
        WIFI_NAME,
        WIFI_PASSWORD;

    /// <summary>
    /// Sizes ARRAY_REQ and caps COUNT_REQ. A device count above 100 is truncated.
    /// </summary>
    private const int MAX_REQ = 100;

    /// <summary>
    /// Entries past COUNT_REQ keep whatever they held before. REGS stays null until GET_REQUESTS
    /// parses that entry.
    /// </summary>
    public MODBUS_TCP_REQ[] ARRAY_REQ = new MODBUS_TCP_REQ[MAX_REQ];


    /// <summary>
    /// FixedUpdate retries a download while its flag is true. Only a successful parse clears it, so
    /// a failed download runs again once the link is "OK" again.
    /// </summary>
    public bool NEED_SETINGS = true;
    public bool NEED_REQ = true;
    /// <summary>
    /// Bytes 124 and 125 of the settings reply, stored as received; nothing here compares them
    /// against the data.
    /// </summary>
    public UInt32[] CRC = new UInt32[2];
    /// <summary>
    /// Little-endian count words from the latest input and output polls. They size the wait for
    /// data but do not bound the parse.
    /// </summary>
    public int NUM_INPUT_REG;
    public int NUM_OUTPUT_REG;
    /// <summary>
    /// Cleared after a successful input parse and set after a successful output parse, so it
    /// records which poll finished last.
    /// </summary>
    public bool flag_regs; // 0: INPUT   1: OUTPUT

    void Start()
    {
       
    }

    /// <summary>
    /// GET_SETTINGS runs to completion synchronously when Stream_Busy is false, because its waits
    /// use Thread.Sleep and its first await is skipped. So in one call, settings finish (or fail
    /// and set "NOT") before the requests check runs.
    /// </summary>
    void FixedUpdate()
    {
        if (Stream_Busy == false && Connect_State == "OK" && NEED_SETINGS == true)
        {
            GET_SETTINGS();
        }
        // If GET_SETTINGS just failed, Connect_State is "NOT" and this download is skipped until
        // the link is re-established.
        if (Stream_Busy == false && Connect_State == "OK" && NEED_REQ == true)
        {
            GET_REQUESTS();
        }
    }

    /// <summary>
    /// Sends "GET_SETTINGS" and blocks the calling thread in 1 ms sleeps until at least 128 bytes
    /// are buffered. It gives up after about 1000 rounds, closes the port and returns. It then
    /// parses the fixed layout at byte offsets 0 to 125.
    /// </summary>
    public async void GET_SETTINGS()
    {
       
      
        // Only reached as an await when another exchange holds the port. The Sleep-based wait
        // further down still runs on the caller's thread.
        while (Stream_Busy == true)
        {
            await Task.Delay(50);
        }
        // Only the first 512 bytes are cleared. That covers the 200-byte read below.
        Array.Clear(RX_DATA_COM, 0, 512);
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return;
        }
        Send_Msg(0, "GET_SETTINGS");
        int i = 0;
        // The loop also stops if the port closes. The Read below then throws and takes the error
        // path.
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 128)
        {
            Thread.Sleep(1);

            if (i > 1000)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return;
            }
            i++;
        }
        try
        {
            // At least 128 bytes are buffered at this point, so every field up to offset 125 is
            // present even if Read returns fewer than 200.
            stream_COM.Read(RX_DATA_COM, 0, 200);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return;
        }
        //**********DATA*ANALYS*****
        IP = RX_DATA_COM[3].ToString() + "." + RX_DATA_COM[2].ToString() + "." + RX_DATA_COM[1].ToString() + "." + RX_DATA_COM[0].ToString();
        MASK = RX_DATA_COM[7].ToString() + "." + RX_DATA_COM[6].ToString() + "." + RX_DATA_COM[5].ToString() + "." + RX_DATA_COM[4].ToString();
        GATEWAY = RX_DATA_COM[11].ToString() + "." + RX_DATA_COM[10].ToString() + "." + RX_DATA_COM[9].ToString() + "." + RX_DATA_COM[8].ToString();
        // Four little-endian 32-bit integers at offsets 12, 16, 20 and 24. For example, bytes
        // 12..15 = 0x00,0xC2,0x01,0x00 give 0x01C200 = 115200.
        SPEED = (RX_DATA_COM[12] + (RX_DATA_COM[13] << 8) + (RX_DATA_COM[14] << 16) + (RX_DATA_COM[15] << 24)).ToString();
        STOP_BIT = (RX_DATA_COM[16] + (RX_DATA_COM[17] << 8) + (RX_DATA_COM[18] << 16) + (RX_DATA_COM[19] << 24)).ToString();
        PARITY = (RX_DATA_COM[20] + (RX_DATA_COM[21] << 8) + (RX_DATA_COM[22] << 16) + (RX_DATA_COM[23] << 24)).ToString();
        PERIOD_SP = (RX_DATA_COM[24] + (RX_DATA_COM[25] << 8) + (RX_DATA_COM[26] << 16) + (RX_DATA_COM[27] << 24)).ToString();
        // Uses one byte from each 4-byte slot at offsets 28 to 48. REV below does the same from 52
        // to 64.
        MAC = RX_DATA_COM[28].ToString() + "." + RX_DATA_COM[32].ToString() + "." + RX_DATA_COM[36].ToString() + "." + RX_DATA_COM[40].ToString() + "." + RX_DATA_COM[44].ToString() + "." + RX_DATA_COM[48].ToString();
        // Same byte as the last MAC part.
        ID = RX_DATA_COM[48].ToString();
        REV = RX_DATA_COM[52].ToString() + "." + RX_DATA_COM[56].ToString() + "." + RX_DATA_COM[60].ToString() + "." + RX_DATA_COM[64].ToString();
        // Fixed-width ASCII fields of 24, 20 and 12 bytes. Any padding bytes in a field stay in
        // the resulting string.
        Name_Device = Encoding.ASCII.GetString(RX_DATA_COM, 68, 24);
        WIFI_NAME = Encoding.ASCII.GetString(RX_DATA_COM, 92, 20);
        WIFI_PASSWORD = Encoding.ASCII.GetString(RX_DATA_COM, 112, 12);
        // The two CRC bytes are kept separately and are not combined.
        CRC[0] = RX_DATA_COM[124];
        CRC[1] = RX_DATA_COM[125];
        SETTINGS_RECIEVED = true;
        // Cleared last, so a failure at any earlier step leaves the download pending for
        // FixedUpdate.
        NEED_SETINGS = false;
        Stream_Busy = false;
      
    }

    /// <summary>
    /// Sends "WRITE_SETTINGS" and waits about 1.2 s (12 sleeps of 100 ms) for 5 bytes. It then
    /// pauses 500 ms and compares the first 5 bytes with "READY". On "READY" it returns with
    /// Stream_Busy still set.
    /// </summary>
    public string REQ_WRITE_SETTINGS()
    {
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return "ERROR";
        }
        //TX-COM_
        Send_Msg(0, "WRITE_SETTINGS");
        string REQ;
        //БАЙТ-ОТВЕТ?
        int i = 0;
        // For this loop and the others with the same check, the counter is tested after each
        // sleep. So "i > 10" ends the wait on the 12th sleep.
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 5)
        {
            Thread.Sleep(100);
            if (i > 10)
            {
                
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return "ERROR_TIMEOUT";
            }
            i++;
        }
        //БАЙТ-ОТВЕТ
        try
        {
            // Lets any bytes after the first 5 arrive before the single Read.
            Thread.Sleep(500);
            stream_COM.Read(RX_DATA_COM, 0, 200);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return "ERROR";
        }
        REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 5);
        // Any other 5-byte text gives "NOT_ANSWER" but leaves the port open and Connect_State
        // unchanged.
        if (REQ == "READY")
        {
            return REQ;
        }
        else
        {
            Stream_Busy = false;
            return "NOT_ANSWER";
        }

    }
    public string WRITE_SETTINGS()
    {
        // Sends the first 128 bytes of TX_DATA_COM as they stand, so the caller must place the
        // settings block there first. It waits about 3.2 s for 15 bytes, then 500 ms more so the
        // longer replies can complete.
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return "ERROR";
        }
        //TX_COM
        Send_Msg(128, null);
        string REQ = null;
        //БАЙТ-ОТВЕТ?
        int i = 0;
        // Waits for 15 bytes although the replies checked below are 17 and 21 characters. The 500
        // ms pause covers the difference.
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 15)
        {
            Thread.Sleep(100);
            if (i > 30)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return "ERROR_TIMEOUT";
            }
            i++;
        }
        //БАЙТ-ОТВЕТ
        try
        {
            Thread.Sleep(500);
            stream_COM.Read(RX_DATA_COM, 0, 200);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return "ERROR";
        }
        // "SETTINGS_NOT_RECORDED" differs from "SETTINGS_RECORDED" by its ninth character, so the
        // 17-byte test cannot match the negative reply.
        REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 17);
        if (REQ == "SETTINGS_RECORDED")
        {
            Stream_Busy = false;
            return REQ;
        }
        // Any other text, including a partly received reply, falls through to "ERROR".
        REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 21);
        if (REQ == "SETTINGS_NOT_RECORDED")
        {
            Stream_Busy = false;
            return REQ;
        }
        Stream_Busy = false;
        return "ERROR";
    }

    /// <summary>
    /// Same handshake as REQ_WRITE_SETTINGS with "WRITE_REQUESTS". It has no 500 ms pause, returns
    /// "ERROR" on timeout, and releases Stream_Busy before comparing.
    /// </summary>
    public string REQ_WRITE_REQUESTS()
    {
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return "ERROR";
        }
        //TX_COM
        Send_Msg(0, "WRITE_REQUESTS");
        string REQ;
        //БАЙТ-ОТВЕТ?
        int i = 0;
        // About 1.2 s at most. Once 5 bytes are buffered, whatever has arrived is read in one
        // call.
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 5)
        {
            Thread.Sleep(100);
            if (i > 10)
            {

                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return "ERROR";
            }
            i++;
        }
        //БАЙТ-ОТВЕТ
        try
        {
            stream_COM.Read(RX_DATA_COM, 0, 200);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return "ERROR";
        }
        // Released on both the "READY" and "NOT_ANSWER" outcomes.
        Stream_Busy = false;
        REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 5);
        if (REQ == "READY")
        {
            return "READY";
        }
        else
        {
          
            return "NOT_ANSWER";
        }
    }


    /// <summary>
    /// Sends the count byte and then one 16-byte record per entry. Each record except the last must
    /// be answered with "READY", and the last with "REQ_RECORDED". A count of zero sends a clear
    /// command instead and reports success without waiting for a reply, unless that write failed.
    /// </summary>
    public string WRITE_REQUESTS(int NUMBER_REQ)
    {
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return "ERROR";
        }
        //TX_COM
        if (NUMBER_REQ == 0)
        {
            // The reply to the clear command is not read here. Any bytes it leaves in the input
            // buffer are seen by the next exchange.
            Send_Msg(0, "CLEAR_REQUESTS");
            Stream_Busy = false;
            return stream_COM.IsOpen ? "REQ_RECORDED" : "ERROR";
        }
        // NUMBER_REQ must not exceed MAX_REQ, or ARRAY_REQ[i] throws. Above 255, the count byte
        // would also wrap.
        TX_DATA_COM[0] = (byte)NUMBER_REQ;
        Send_Msg(1, null);
        // Gives the device time after the count byte before the first record.
        Thread.Sleep(500);
        int i = 0;
        string REQ = null;
        //WHILE_FOR_ALL_REQ_SEND
        for (; i < NUMBER_REQ; i++) //COUNT_ALL_REQ
        {
            // Clearing first means a short or missing reply cannot match text left from an earlier
            // one.
            Array.Clear(RX_DATA_COM, 0, RX_DATA_COM.Length);

            //COLLECT_REQ_FROM_STATIC_TABLE
            TX_DATA_COM[0] = ARRAY_REQ[i].ADR;
            TX_DATA_COM[1] = ARRAY_REQ[i].FC;
            // Each 16-bit field goes low byte first. For example, ADR_FIRST_REG 300 = 0x012C gives
            // bytes 0x2C, 0x01.
            TX_DATA_COM[2] = (byte)((ARRAY_REQ[i].ADR_FIRST_REG));
            TX_DATA_COM[3] = (byte)((ARRAY_REQ[i].ADR_FIRST_REG) >> 8);
            TX_DATA_COM[4] = (byte)(ARRAY_REQ[i].NUMBER_REG);
            TX_DATA_COM[5] = (byte)((ARRAY_REQ[i].NUMBER_REG) >> 8);
            TX_DATA_COM[6] = (byte)(ARRAY_REQ[i].SET_ATTEMPT);
            TX_DATA_COM[7] = (byte)((ARRAY_REQ[i].SET_ATTEMPT) >> 8);
            TX_DATA_COM[8] = (byte)((ARRAY_REQ[i].SET_TIMEOUT));
            TX_DATA_COM[9] = (byte)((ARRAY_REQ[i].SET_TIMEOUT) >> 8);
            TX_DATA_COM[10] = (byte)(ARRAY_REQ[i].STATE);
            TX_DATA_COM[11] = (byte)((ARRAY_REQ[i].STATE) >> 8);
            TX_DATA_COM[12] = (byte)(ARRAY_REQ[i].CONNECT);
            TX_DATA_COM[13] = (byte)(ARRAY_REQ[i].ENABLE);
            TX_DATA_COM[14] = (byte)(ARRAY_REQ[i].CLEAR_BUFF);
            TX_DATA_COM[15] = (byte)((ARRAY_REQ[i].CLEAR_BUFF) >> 8);
            //TX_COM
            Send_Msg(16, null);
            // Records before the last expect a 5-byte "READY", waiting about 1.2 s. The last
            // expects the 12-byte "REQ_RECORDED", waiting about 5.2 s (52 sleeps).
            if ((NUMBER_REQ - i) > 1)
            {
                int cntr = 0;
                while (stream_COM.IsOpen && stream_COM.BytesToRead < 5)
                {
                    Thread.Sleep(100);
                    if (cntr > 10)
                    {
                      
                        Stream_Busy = false;
                        Connect_State = "NOT";
                        stream_COM.Close();
                        return "ERROR";
                    }
                    cntr++;
                }
            }
            else
            {
                // Only the last record reaches this branch. Its reply is compared after the loop.
                int cntr = 0;
                while (stream_COM.IsOpen && stream_COM.BytesToRead < 12)
                {

                    Thread.Sleep(100);
                    if (cntr > 50)
                    {
                       
                        Stream_Busy = false;
                        Connect_State = "NOT";
                        stream_COM.Close();
                        return "ERROR";
                    }
                    cntr++;
                }
            }
            try
            {
                // Reads everything buffered, up to 512 bytes, so a reply is consumed whole before
                // the next record is sent.
                stream_COM.Read(RX_DATA_COM, 0, 512);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return "ERROR";
            }
            if ((NUMBER_REQ - i) > 1)
            {
                REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 5);
                if (REQ != "READY")
                {
                    Stream_Busy = false;
                    return "NOT_READY";
                }
            }
        }
        // RX_DATA_COM now holds the reply to the last record only.
        REQ = Encoding.ASCII.GetString(RX_DATA_COM, 0, 12);
        Stream_Busy = false;
        if (REQ == "REQ_RECORDED")
        {
           
            return REQ;
        }
        else
        {
            
            return "NOT_ANSWER";
        }
    }


    /// <summary>
    /// Sends "GET_REQUESTS" and reads one count byte. It then waits for count × 16 bytes and parses
    /// that many 16-byte records into ARRAY_REQ. For example, 3 records need 48 bytes, and record 2
    /// starts at byte 32.
    /// </summary>
    public async void GET_REQUESTS()
    {
        while (Stream_Busy == true)
        {
            await Task.Delay(50);
        }
        // The whole buffer is cleared, because the record read below can use up to 2048 bytes.
        Array.Clear(RX_DATA_COM, 0, RX_DATA_COM.Length);
        Stream_Busy = true;
        if (stream_COM == null)
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            return;
        }
        Send_Msg(0, "GET_REQUESTS");
        //БАЙТ-ОТВЕТ
        int i = 0;
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 1)
        {
            Thread.Sleep(1);

            if (i > 1000)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return;
            }
            i++;
        }
        try
        {
            // The count byte alone, so that records which came with it stay for the read below.
            stream_COM.Read(RX_DATA_COM, 0, 1);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return;
        }
        //КОЛИЧ-ЗАПРОСОВ
        COUNT_REQ = Math.Min((int)RX_DATA_COM[0], MAX_REQ);
        // A zero count marks the download done with an empty table. COUNT_REQ stays 0, so the
        // pollers parse nothing.
        if (COUNT_REQ == 0)
        {

            REQ_RECIEVED = true;
            NEED_REQ = false;
            Stream_Busy = false;
            REQ_TABLE_EMPTY = true;
            return;
        }
        else
        {
            REQ_TABLE_EMPTY = false;
        }
        int cntr = 0;
        // Waits about 150 ms a round, for up to 101 rounds (about 15 s), until every record
        // is buffered.
        while (stream_COM.BytesToRead < (COUNT_REQ * 16))
        {
            Thread.Sleep(150);

            if (cntr > 100)
            {
                
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                return;
            }
            cntr++;
        }
        try
        {
            // At most 100 × 16 = 1600 bytes are needed, so 2048 holds a full table. The records
            // start at offset 0 because the count byte was consumed earlier.
            stream_COM.Read(RX_DATA_COM, 0, 2048);
        }
        catch
        {
            Stream_Busy = false;
            Connect_State = "NOT";
            stream_COM.Close();
            return;
        }
        //ЗАПОЛНЕНИЕ-СТАТИЧ-ТАБЛИЦЫ-ЗАПРОСОВ
        for (i = 0; i < COUNT_REQ; i++)
        {
            // Same layout as WRITE_REQUESTS builds. For example, bytes 2,3 = 0x2C,0x01 give
            // ADR_FIRST_REG = (0x01 << 8) + 0x2C = 300.
            ARRAY_REQ[i].ADR = RX_DATA_COM[i * 16 + 0];
            ARRAY_REQ[i].FC = RX_DATA_COM[i * 16 + 1];
            ARRAY_REQ[i].ADR_FIRST_REG = ((RX_DATA_COM[i * 16 + 3]) << 8) + RX_DATA_COM[i * 16 + 2];
            ARRAY_REQ[i].NUMBER_REG = ((RX_DATA_COM[i * 16 + 5]) << 8) + RX_DATA_COM[i * 16 + 4];
            ARRAY_REQ[i].SET_ATTEMPT = ((RX_DATA_COM[i * 16 + 7]) << 8) + RX_DATA_COM[i * 16 + 6];
            ARRAY_REQ[i].SET_TIMEOUT = ((RX_DATA_COM[i * 16 + 9]) << 8) + RX_DATA_COM[i * 16 + 8];
            ARRAY_REQ[i].STATE = ((RX_DATA_COM[i * 16 + 11]) << 8) + RX_DATA_COM[i * 16 + 10];
            ARRAY_REQ[i].CONNECT = RX_DATA_COM[i * 16 + 12];
            ARRAY_REQ[i].ENABLE = RX_DATA_COM[i * 16 + 13];
            ARRAY_REQ[i].CLEAR_BUFF = ((RX_DATA_COM[i * 16 + 15]) << 8) + RX_DATA_COM[i * 16 + 14];
            // Zero-filled, one slot per register. The packed function codes use only the first
            // ceil(NUMBER_REG/16) slots.
            ARRAY_REQ[i].REGS = new List<int>(new int[ARRAY_REQ[i].NUMBER_REG]);
        }
        REQ_RECIEVED = true;
        NEED_REQ = false;
        Stream_Busy = false;


    }

    /// <summary>
    /// Resumes from the static i_count rather than from 0. It stops at the first port whose
    /// CHECK_ONLINE returns "OK", leaving stream_COM open there.
    /// </summary>
    public void Search_COM_Click()
    {

        String[] portnames = System.IO.Ports.SerialPort.GetPortNames();
        int portcount = portnames.Length;
  
        // If i_count is already at or past the port count, the loop is skipped and the search
        // reports "NOT_DEVICE".
        while (i_count < portcount)
        {
            Debug.Log(portnames[i_count]);


            string COM_NAME = portnames[i_count];
            //OPEN_PORT
            stream_COM = Open_port(COM_NAME);

            //ТЕСТОВЫЙ_ЗАПРОС
            Connect_State = CHECK_ONLINE();
            Debug.Log(COM_NAME + " ONLINE - " + Connect_State);

            if (Connect_State == "OK")
            {

                break;

            }
            // Close_port closes stream_COM whatever name it is given. It returns false when
            // Open_port gave null.
            Close_port(COM_NAME);
            i_count++;
        }
        // Reached only when no port answered. Resetting i_count makes the next search start from
        // the first port.
        if (portcount > 0 && i_count >= portcount)
        {
            Connect_State = "NOT_DEVICE";
            i_count = 0;
            Debug.Log("Устройство не найдено");
     
            return;
        }
        if (portcount == 0)
        {
            Connect_State = "NOT_COM_PORTS";
            i_count = 0;
            Debug.Log("Нет доступных COM портов");
        
            return;
        }
    }
    public bool Close_port(string portname)
    {
        if (stream_COM == null)
        {
            return false;
        }
        else
        {
            stream_COM.Close();

            return true;
        }

    }
    public static System.IO.Ports.SerialPort Open_port(string portname)
    {
        // 115200 baud, 8 data bits, even parity, two stop bits, no handshake. The device must use
        // the same framing.
        System.IO.Ports.SerialPort stream_test = new System.IO.Ports.SerialPort(portname, 115200, Parity.Even, 8, StopBits.Two);
        stream_test.Handshake = Handshake.None;
        // With these timeouts, a blocking Read or Write that cannot finish within 1 s throws. That
        // lands in the callers' catch paths.
        stream_test.ReadTimeout = 1000;
        stream_test.WriteTimeout = 1000;


        try
        {
            stream_test.Open();
        }
        catch
        {
            Debug.Log(portname + " ERROR, NOT OPEN");
            // The search loop advances the shared port index after closing.
            return null;

        }
        Debug.Log(portname + " - Open");

        return stream_test;
    }

    /// <summary>
    /// Does not set Connect_State itself; the caller stores the returned value. It does not close
    /// the port on failure, since Search_COM_Click does that.
    /// </summary>
    public string CHECK_ONLINE()
    {
        // Clearing matters here because the reply test below reads 20 bytes, more than the 9
        // waited for.
        Array.Clear(RX_DATA_COM, 0, 512);


        Stream_Busy = true;

        if (stream_COM == null)
        {
            Stream_Busy = false;

            return "NOT";
        }

        //TX_COM
        Send_Msg(0, "ONLINE?");

        //ПРОВЕРОЧКА_НАЛИЧИЯ_ОТВЕТА_(СИНХРОНИЗИРОВАНО)
        int i = 0;
        // Waits about 1000 rounds of 1 ms for at least 9 bytes.
        while (stream_COM.IsOpen && stream_COM.BytesToRead < 9)
        {
            Thread.Sleep(1);


            if (i > 1000)
            {

                Stream_Busy = false;

                return "NOT";
            }
            i++;
        }
        try
        {
            stream_COM.Read(RX_DATA_COM, 0, 100);
        }
        catch
        {
            Stream_Busy = false;

            return "NOT";
        }
        // Only the first 6 characters are compared, so any text after "ONLINE" is accepted.
        if (Encoding.ASCII.GetString(RX_DATA_COM, 0, 20).Substring(0, 6) == "ONLINE")
        {
            //ALL_RIGHT
            Stream_Busy = false;
            // Starts the three pollers after 3, 5 and 7 s. They then repeat every 0.199, 2.5 and
            // 2.5 s, and each skips a turn while another holds Stream_Busy.
            InvokeRepeating("CONTROL_ONLINE", 3f, 0.199f);
            InvokeRepeating("READ_INPUT_REG", 5f, 2.5f);
            InvokeRepeating("READ_OUTPUT_REG", 7f, 2.5f);
            return "OK";
        }
        else
        {
            Stream_Busy = false;
   
            return "NOT";
        }
    }
    /// <summary>
    /// A positive N_byte sends that many raw bytes from TX_DATA_COM; zero sends TX_str as ASCII. A
    /// write failure closes the port and marks the link "NOT"; the caller's wait then ends at the
    /// closed port, and its read fails into its own error path.
    /// </summary>
    public void Send_Msg(int N_byte, string TX_str)
    {
        // Clears Stream_Busy here, which ends the caller's exchange before its own checks.
        if (stream_COM == null)
        {
            Connect_State = "NOT";
            Stream_Busy = false;
            return;
        }
        // A negative N_byte also takes the string branch. With zero and a null TX_str,
        // Encoding.ASCII.GetBytes throws ArgumentNullException.
        if (N_byte > 0)
        {
            try
            {
                stream_COM.Write(TX_DATA_COM, 0, N_byte);
            }
            catch
            {
                Connect_State = "NOT";
                stream_COM.Close();
            }
        }
        else
        {
            // The command text goes out without any terminator appended.
            Byte[] TX_DATA_COM_tx = Encoding.ASCII.GetBytes(TX_str);
            try
            {
                stream_COM.Write(TX_DATA_COM_tx, 0, TX_DATA_COM_tx.Length);
            }
            catch
            {
                Connect_State = "NOT";
                stream_COM.Close();
            }
        }
    }

    /// <summary>
    /// Repeating liveness poll. It sends "ONLINE?" and awaits about 1000 short delays for 9 bytes,
    /// so Unity frames keep running meanwhile. Any failure closes the port and cancels all three
    /// pollers, which only a new successful CHECK_ONLINE restarts.
    /// </summary>
    public async void CONTROL_ONLINE()
    {
        // The flag is set before the first await. A poller that fires during the wait sees it and
        // skips its turn.
        if (Stream_Busy == false)
        {
            Stream_Busy = true;
            Array.Clear(RX_DATA_COM, 0, 512);

            if (stream_COM == null)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }

            //TX_COM
            Send_Msg(0, "ONLINE?");

            //ПРОВЕРОЧКА_НАЛИЧИЯ_ОТВЕТА
            int i = 0;
            // Task.Delay(1) yields back to Unity, unlike the Thread.Sleep waits in the download
            // methods.
            while (stream_COM.IsOpen && stream_COM.BytesToRead < 9)
            {
                await Task.Delay(1);


                if (i > 1000)
                {
                    Stream_Busy = false;
                    Connect_State = "NOT";
                    stream_COM.Close();
                    CancelInvoke("CONTROL_ONLINE");
                    CancelInvoke("READ_INPUT_REG");
                    CancelInvoke("READ_OUTPUT_REG");
                    return;
                }
                i++;
            }
            try
            {
                stream_COM.Read(RX_DATA_COM, 0, 100);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }
            // Bytes 0–5 carry "ONLINE". Bytes 7, 8 and 9 carry the active request number, its
            // STATE and its CONNECT value.
            if (Encoding.ASCII.GetString(RX_DATA_COM, 0, 20).Substring(0, 6) == "ONLINE")
            {

                Connect_State = "OK";
            }
            else
            {

                Connect_State = "NOT";
                Stream_Busy = false;
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");

            }
            Debug.Log(Connect_State);

            // With no table loaded, the active-request bytes are ignored.
            if (COUNT_REQ != 0)
            {
                // The device number is one-based. For example, byte 7 = 3 gives ACTIVE_REQ 2,
                // while 0 gives -1, and the range check skips it.
                int active_index = RX_DATA_COM[7] - 1;
                if (active_index >= 0 && active_index < ARRAY_REQ.Length)
                {
                    ACTIVE_REQ = active_index;
                    ARRAY_REQ[active_index].STATE = RX_DATA_COM[8];
                    ARRAY_REQ[active_index].CONNECT = RX_DATA_COM[9];
                }
            }


            Stream_Busy = false;
        }
    }
    /// <summary>
    /// Sends "WATCHING_INPUT_REG" and reads a 2-byte little-endian word count. It waits for count ×
    /// 2 bytes, then spreads them over the table entries with function codes 1–4. A timeout only
    /// releases Stream_Busy; the port stays open for the next poll.
    /// </summary>
    public async void READ_INPUT_REG()
    {
        if (Stream_Busy == false)
        {
            Stream_Busy = true;
            Array.Clear(RX_DATA_COM, 0, RX_DATA_COM.Length);

            if (stream_COM == null)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }

            //TX_COM
            Send_Msg(0, "WATCHING_INPUT_REG");

            //ПРОВЕРОЧКА_НАЛИЧИЯ_ОТВЕТА
            int i = 0;
            // Waits about 100 short delays for the first byte.
            while (stream_COM.IsOpen && stream_COM.BytesToRead < 1)
            {
                await Task.Delay(1);


                if (i > 100)
                {
                    Stream_Busy = false;
                    return;
                }
                i++;
            }
            try
            {
                // The two count bytes alone, so that data which came with them stays for the
                // read below.
                stream_COM.Read(RX_DATA_COM, 0, 2);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }
            // For example, bytes 0x03,0x00 give 3 words, so the loop below waits for 6 bytes.
            NUM_INPUT_REG = (RX_DATA_COM[1] << 8) + RX_DATA_COM[0];
            if (NUM_INPUT_REG == 0)
            {
                Stream_Busy = false;
                return;
            }
            i = 0;
            // With count N the loop waits for all 2N bytes; the second read then overwrites the
            // buffer from offset 0.
            while (stream_COM.BytesToRead < (NUM_INPUT_REG * 2))
            {
                await Task.Delay(1);


                // Up to about 10000 short delays. Like the first wait, it does not end early if
                // the port closes.
                if (i > 10000)
                {
                    Stream_Busy = false;
                    return;
                }
                i++;
            }
            try
            {
                stream_COM.Read(RX_DATA_COM, 0, 2048);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }



            // A single byte cursor across all entries, so the device must send data in table
            // order. Entries with other function codes consume nothing.
            int bt_cnt = 0;
            for (i = 0; i < COUNT_REQ; i++)
            {
                if (ARRAY_REQ[i].FC == 1 || ARRAY_REQ[i].FC == 2)
                {

                    int NUMBER_REG;
                    // Codes 1 and 2 pack 16 values per word. For example, NUMBER_REG 20 gives
                    // 20/16 = 1 with remainder 4, so 2 words (4 bytes) are read.
                    if (ARRAY_REQ[i].NUMBER_REG % 16 == 0)
                    {
                        NUMBER_REG = ARRAY_REQ[i].NUMBER_REG / 16;
                    }
                    else
                    {
                        NUMBER_REG = (ARRAY_REQ[i].NUMBER_REG / 16) + 1;
                    }
                    // Each word is little-endian. For example, bytes 0x34,0x12 give 0x1234 = 4660.
                    // The loop also stops at the end of REGS or of the buffer.
                    for (int j = 0; j < NUMBER_REG && bt_cnt + 1 < RX_DATA_COM.Length && j < ARRAY_REQ[i].REGS.Count; j++)
                    {
                        ARRAY_REQ[i].REGS[j] = (RX_DATA_COM[bt_cnt + 1] << 8) + RX_DATA_COM[bt_cnt];
                        bt_cnt += 2;
                    }
                }
                if (ARRAY_REQ[i].FC == 3 || ARRAY_REQ[i].FC == 4)
                {

                    // Codes 3 and 4 take one word per register, so NUMBER_REG 5 consumes 10 bytes.
                    for (int j = 0; j < ARRAY_REQ[i].NUMBER_REG && bt_cnt + 1 < RX_DATA_COM.Length && j < ARRAY_REQ[i].REGS.Count; j++)
                    {
                        ARRAY_REQ[i].REGS[j] = (RX_DATA_COM[bt_cnt + 1] << 8) + RX_DATA_COM[bt_cnt];
                        bt_cnt += 2;
                    }
                }
            }
            // Reached only after the data read succeeded. Early returns leave the previous REGS
            // values and flag in place.
            flag_regs = false;
            Stream_Busy = false;
            Debug.Log(NUM_INPUT_REG);
        }
    }
    /// <summary>
    /// Same exchange as READ_INPUT_REG with "WATCHING_OUTPUT_REG". It fills the entries with
    /// function codes 5, 6, 15 and 16 and starts 2 s after the input poll at the same 2.5 s period.
    /// </summary>
    public async void READ_OUTPUT_REG()
    {
        if (Stream_Busy == false)
        {
            Stream_Busy = true;
            Array.Clear(RX_DATA_COM, 0, RX_DATA_COM.Length);

            if (stream_COM == null)
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }

            //TX_COM
            Send_Msg(0, "WATCHING_OUTPUT_REG");

            //ПРОВЕРОЧКА_НАЛИЧИЯ_ОТВЕТА
            int i = 0;
            while (stream_COM.IsOpen && stream_COM.BytesToRead < 1)
            {
                await Task.Delay(1);


                if (i > 100)
                {
                    Stream_Busy = false;
                    return;
                }
                i++;
            }
            try
            {
                // The two count bytes alone, so that data which came with them stays for the
                // read below.
                stream_COM.Read(RX_DATA_COM, 0, 2);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }
            // Count word low byte first. For example, bytes 0x0A,0x00 mean 10 words, so 20 bytes.
            NUM_OUTPUT_REG = (RX_DATA_COM[1] << 8) + RX_DATA_COM[0];
            if (NUM_OUTPUT_REG == 0)
            {
                Stream_Busy = false;
                return;
            }
            i = 0;
            while (stream_COM.BytesToRead < (NUM_OUTPUT_REG * 2))
            {
                await Task.Delay(1);


                if (i > 10000)
                {
                    Stream_Busy = false;
                    return;
                }
                i++;
            }
            try
            {
                stream_COM.Read(RX_DATA_COM, 0, 2048);
            }
            catch
            {
                Stream_Busy = false;
                Connect_State = "NOT";
                stream_COM.Close();
                CancelInvoke("CONTROL_ONLINE");
                CancelInvoke("READ_INPUT_REG");
                CancelInvoke("READ_OUTPUT_REG");
                return;
            }



            int bt_cnt = 0;
            for (i = 0; i < COUNT_REQ; i++)
            {
                // Codes 5 and 15 are packed 16 per word, as with 1 and 2. For example, 17 values
                // use 2 words.
                if (ARRAY_REQ[i].FC == 5 || ARRAY_REQ[i].FC == 15)
                {

                    int NUMBER_REG;
                    if (ARRAY_REQ[i].NUMBER_REG % 16 == 0)
                    {
                        NUMBER_REG = ARRAY_REQ[i].NUMBER_REG / 16;
                    }
                    else
                    {
                        NUMBER_REG = (ARRAY_REQ[i].NUMBER_REG / 16) + 1;
                    }
                    for (int j = 0; j < NUMBER_REG && bt_cnt + 1 < RX_DATA_COM.Length && j < ARRAY_REQ[i].REGS.Count; j++)
                    {
                        ARRAY_REQ[i].REGS[j] = (RX_DATA_COM[bt_cnt + 1] << 8) + RX_DATA_COM[bt_cnt];
                        bt_cnt += 2;
                    }
                }
                // Codes 6 and 16 take one little-endian word per register.
                if (ARRAY_REQ[i].FC == 6 || ARRAY_REQ[i].FC == 16)
                {

                    for (int j = 0; j < ARRAY_REQ[i].NUMBER_REG && bt_cnt + 1 < RX_DATA_COM.Length && j < ARRAY_REQ[i].REGS.Count; j++)
                    {
                        ARRAY_REQ[i].REGS[j] = (RX_DATA_COM[bt_cnt + 1] << 8) + RX_DATA_COM[bt_cnt];
                        bt_cnt += 2;
                    }
                }
            }
            // Set only after a complete output parse.
            flag_regs = true;
            Stream_Busy = false;
            Debug.Log(NUM_OUTPUT_REG);
        }
    }
}
