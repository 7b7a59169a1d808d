/*
 * Validates the Modbus settings entered in the UI and packs them, with device data held by the
 * USB_Control, into a 128-byte frame in COM_PORT.TX_DATA_COM that ends with a Modbus-style CRC-16.
 * CHECK_SETTINGS reads the TCP input fields and RTU dropdowns and marks each invalid control red.
 * It returns a nonzero count when anything fails and 0 once the frame is built. Start must run
 * first, because it captures the normal background colour that the checks restore.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Settings_Control : MonoBehaviour
{
    /// <summary>
    /// Error counter for one CHECK_SETTINGS call; it is reset at the start and returned, so 0 means
    /// the frame was fully built.
    /// </summary>
    private int STATE_CHECK_SETTINGS;
    public GameObject ModBus_TCP_Group;
    public GameObject ModBus_RTU_Group;

    /// <summary>
    /// Owns the transmit buffer TX_DATA_COM that CHECK_SETTINGS fills, and supplies the MAC, REV,
    /// Name_Device, WIFI_NAME and WIFI_PASSWORD strings copied into the frame.
    /// </summary>
    public USB_Control COM_PORT;

    public ScrollView_Control REQ_CONTROL;

    public string IP_STR, MASK_STR, GATEWAY_STR, ID_STR, SPEED_STR, PARITY_STR, STOP_BIT_STR, PERIOD_STR;

    private byte[] TX_DATA_SETTINGS = new byte[512];
    public byte[] CRC = new byte[2];
    private Color32 Color_Main;

    void Start()
    {
        STATE_CHECK_SETTINGS = 0;
        // The IP field's starting colour is saved as the normal colour, so a control can be
        // restored after an earlier call turned it red.
        Color_Main = ModBus_TCP_Group.transform.Find("Input_IP").GetComponent<RawImage>().color;
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    /// <summary>
    /// Checks run in a fixed order: the four dropdowns, then IP, mask, gateway and ID, then
    /// packing. The first dropdown still on index 0 returns 1 at once, so the controls after it are
    /// neither checked nor recoloured. Text-field failures add up, so the result can reach 4.
    /// </summary>
    public int CHECK_SETTINGS()
    {
        // The first 512 bytes are zeroed, so unused bytes after 127 stay zero. On a failed check
        // the buffer can still hold the address bytes written before the failure.
        Array.Clear(COM_PORT.TX_DATA_COM, 0, 512);
        STATE_CHECK_SETTINGS=0;
        InputField IP_, MASK_, GATEWAY_, ID_;
        Dropdown SPEED_dropdown, PARITY_dropdown, STOP_BIT_dropdown, PERIOD_dropdown;
        // Each lookup uses a child name under the group; renaming a child in the scene makes Find
        // return null and the call throw.
        IP_ = ModBus_TCP_Group.transform.Find("Input_IP").GetComponent<InputField>();
        MASK_ = ModBus_TCP_Group.transform.Find("Input_MASK").GetComponent<InputField>();
        GATEWAY_ = ModBus_TCP_Group.transform.Find("Input_GATEWAY").GetComponent<InputField>();
        ID_ = ModBus_TCP_Group.transform.Find("Input_ID").GetComponent<InputField>();

        SPEED_dropdown = ModBus_RTU_Group.transform.Find("Dropdown_SPEED").GetComponent<Dropdown>();
        PARITY_dropdown = ModBus_RTU_Group.transform.Find("Dropdown_PARITY").GetComponent<Dropdown>();
        STOP_BIT_dropdown = ModBus_RTU_Group.transform.Find("Dropdown_STOP_BIT").GetComponent<Dropdown>();
        PERIOD_dropdown = ModBus_RTU_Group.transform.Find("Dropdown_PERIOD").GetComponent<Dropdown>();

        IP_STR = IP_.text;
        MASK_STR = MASK_.text;
        GATEWAY_STR = GATEWAY_.text;
        ID_STR = ID_.text;

        RawImage SPEED = ModBus_RTU_Group.transform.Find("Dropdown_SPEED").GetComponent<RawImage>();
        RawImage PARITY = ModBus_RTU_Group.transform.Find("Dropdown_PARITY").GetComponent<RawImage>();
        RawImage STOP_BIT = ModBus_RTU_Group.transform.Find("Dropdown_STOP_BIT").GetComponent<RawImage>();
        RawImage PERIOD = ModBus_RTU_Group.transform.Find("Dropdown_PERIOD").GetComponent<RawImage>();


        // The colour is reset before the test, so a dropdown flagged on an earlier call turns
        // normal once it holds a choice.
        SPEED.color = Color_Main;
        // Index 0 counts as "nothing selected". Real choices start at 1, so the index-to-string
        // tables below begin at 1.
        if (SPEED_dropdown.value == 0)
        {

            SPEED_STR = null;
            STATE_CHECK_SETTINGS++;
            SPEED.color = Color.red;
            return STATE_CHECK_SETTINGS;
        }


        // Each dropdown index maps to a decimal string that is parsed back to a uint at packing
        // time; for example index 2 gives "9600".
        if (SPEED_dropdown.value == 1) SPEED_STR = "4800";
        if (SPEED_dropdown.value == 2) SPEED_STR = "9600";
        if (SPEED_dropdown.value == 3) SPEED_STR = "14400";
        if (SPEED_dropdown.value == 4) SPEED_STR = "19200";
        if (SPEED_dropdown.value == 5) SPEED_STR = "28800";
        if (SPEED_dropdown.value == 6) SPEED_STR = "38400";
        if (SPEED_dropdown.value == 7) SPEED_STR = "57600";
        if (SPEED_dropdown.value == 8) SPEED_STR = "115200";

        STOP_BIT.color = Color_Main;

        if (STOP_BIT_dropdown.value == 0)
        {
            STOP_BIT_STR = null;
            STATE_CHECK_SETTINGS++;
            STOP_BIT.color = Color.red;
            return STATE_CHECK_SETTINGS;
        }


        // Stop bits are sent as the plain numbers 1 or 2.
        if (STOP_BIT_dropdown.value == 1) STOP_BIT_STR = "1";
        if (STOP_BIT_dropdown.value == 2) STOP_BIT_STR = "2";

        PARITY.color = Color_Main;

        if (PARITY_dropdown.value == 0)
        {
            PARITY_STR = null;
            STATE_CHECK_SETTINGS++;
            PARITY.color = Color.red;
            return STATE_CHECK_SETTINGS;
        }

        // Parity is sent as the numeric code 1, 2 or 3 taken from the index, not as a name.
        if (PARITY_dropdown.value == 1) PARITY_STR = "1";
        if (PARITY_dropdown.value == 2) PARITY_STR = "2";
        if (PARITY_dropdown.value == 3) PARITY_STR = "3";


        PERIOD.color = Color_Main;

        if (PERIOD_dropdown.value == 0)
        {
            PERIOD_STR = null;
            STATE_CHECK_SETTINGS++;
            PERIOD.color = Color.red;
            return STATE_CHECK_SETTINGS;
        }


        // Index 1 to 9 maps to values from 20 up to 3000, which are later stored as a 4-byte
        // integer at offset 24.
        if (PERIOD_dropdown.value == 1) PERIOD_STR = "20";
        if (PERIOD_dropdown.value == 2) PERIOD_STR = "50";
        if (PERIOD_dropdown.value == 3) PERIOD_STR = "100";
        if (PERIOD_dropdown.value == 4) PERIOD_STR = "250";
        if (PERIOD_dropdown.value == 5) PERIOD_STR = "500";
        if (PERIOD_dropdown.value == 6) PERIOD_STR = "1000";
        if (PERIOD_dropdown.value == 7) PERIOD_STR = "1500";
        if (PERIOD_dropdown.value == 8) PERIOD_STR = "2000";
        if (PERIOD_dropdown.value == 9) PERIOD_STR = "3000";

        byte[] array;
        char[] chars;



        try
        {
            string[] octets;
            try
            {
                octets = IP_STR.Split('.');
                COM_PORT.TX_DATA_COM[0] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[1] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[2] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[3] = byte.Parse(octets[0]);
            }
            catch
            {
                // Second attempt with commas as separators; if this throws as well, the outer
                // catch flags the field.
                octets = IP_STR.Split(',');
                COM_PORT.TX_DATA_COM[0] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[1] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[2] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[3] = byte.Parse(octets[0]);
            }
            IP_.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            // Any parse failure only marks the field and counts an error; checking continues, so
            // every faulty address field is highlighted in one pass.
            IP_.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }

        try
        {
            string[] octets;
            try
            {
                octets = MASK_STR.Split('.');
                COM_PORT.TX_DATA_COM[4] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[5] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[6] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[7] = byte.Parse(octets[0]);
            }
            catch
            {
                octets = MASK_STR.Split(',');
                COM_PORT.TX_DATA_COM[4] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[5] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[6] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[7] = byte.Parse(octets[0]);
            }
            MASK_.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            MASK_.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }

        try
        {
            string[] octets;
            try
            {
                octets = GATEWAY_STR.Split('.');
                COM_PORT.TX_DATA_COM[8] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[9] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[10] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[11] = byte.Parse(octets[0]);
            }
            catch
            {
                octets = GATEWAY_STR.Split(',');
                COM_PORT.TX_DATA_COM[8] = byte.Parse(octets[3]);
                COM_PORT.TX_DATA_COM[9] = byte.Parse(octets[2]);
                COM_PORT.TX_DATA_COM[10] = byte.Parse(octets[1]);
                COM_PORT.TX_DATA_COM[11] = byte.Parse(octets[0]);
            }
            GATEWAY_.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            GATEWAY_.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }



        int idValue;
        // The ID is checked for the range 0..255 here and written into byte 48 below.
        if(ID_STR == "" || !int.TryParse(ID_STR, out idValue) || idValue < 0 || idValue > 255)
        {
            ID_.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }
        else
        {
            ID_.GetComponent<RawImage>().color = Color_Main;
        }


        // Nothing past this point is written unless every field passed, so the frame is never
        // completed from bad input.
        if (STATE_CHECK_SETTINGS > 0)
        {
            return STATE_CHECK_SETTINGS;
        }



        // BitConverter writes in the platform's byte order, low byte first on little-endian
        // machines; for example 9600 = 0x2580 gives 0x80, 0x25, 0, 0 at offsets 12..15.
        array = BitConverter.GetBytes(uint.Parse(SPEED_STR));
        COM_PORT.TX_DATA_COM[12] = array[0];
        COM_PORT.TX_DATA_COM[13] = array[1];
        COM_PORT.TX_DATA_COM[14] = array[2];
        COM_PORT.TX_DATA_COM[15] = array[3];

        array = BitConverter.GetBytes(uint.Parse(STOP_BIT_STR));
        COM_PORT.TX_DATA_COM[16] = array[0];
        COM_PORT.TX_DATA_COM[17] = array[1];
        COM_PORT.TX_DATA_COM[18] = array[2];
        COM_PORT.TX_DATA_COM[19] = array[3];

        array = BitConverter.GetBytes(uint.Parse(PARITY_STR));
        COM_PORT.TX_DATA_COM[20] = array[0];
        COM_PORT.TX_DATA_COM[21] = array[1];
        COM_PORT.TX_DATA_COM[22] = array[2];
        COM_PORT.TX_DATA_COM[23] = array[3];

        array = BitConverter.GetBytes(uint.Parse(PERIOD_STR));
        COM_PORT.TX_DATA_COM[24] = array[0];
        COM_PORT.TX_DATA_COM[25] = array[1];
        COM_PORT.TX_DATA_COM[26] = array[2];
        COM_PORT.TX_DATA_COM[27] = array[3];

        string[] parts;


        // MAC must split on '.' into at least five parts, each a uint; each part fills 4 bytes at
        // 28..47, and a missing part throws outside any catch.
        parts = COM_PORT.MAC.Split('.');
        array = BitConverter.GetBytes(uint.Parse(parts[0]));
        COM_PORT.TX_DATA_COM[28] = array[0];
        COM_PORT.TX_DATA_COM[29] = array[1];
        COM_PORT.TX_DATA_COM[30] = array[2];
        COM_PORT.TX_DATA_COM[31] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[1]));
        COM_PORT.TX_DATA_COM[32] = array[0];
        COM_PORT.TX_DATA_COM[33] = array[1];
        COM_PORT.TX_DATA_COM[34] = array[2];
        COM_PORT.TX_DATA_COM[35] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[2]));
        COM_PORT.TX_DATA_COM[36] = array[0];
        COM_PORT.TX_DATA_COM[37] = array[1];
        COM_PORT.TX_DATA_COM[38] = array[2];
        COM_PORT.TX_DATA_COM[39] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[3]));
        COM_PORT.TX_DATA_COM[40] = array[0];
        COM_PORT.TX_DATA_COM[41] = array[1];
        COM_PORT.TX_DATA_COM[42] = array[2];
        COM_PORT.TX_DATA_COM[43] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[4]));
        COM_PORT.TX_DATA_COM[44] = array[0];
        COM_PORT.TX_DATA_COM[45] = array[1];
        COM_PORT.TX_DATA_COM[46] = array[2];
        COM_PORT.TX_DATA_COM[47] = array[3];

        // Byte 48 holds the Modbus ID; bytes 49..51 stay zero, so the identity block keeps a fixed
        // width of six words.
        COM_PORT.TX_DATA_COM[48] = byte.Parse(ID_STR);
        COM_PORT.TX_DATA_COM[49] = 0;
        COM_PORT.TX_DATA_COM[50] = 0;
        COM_PORT.TX_DATA_COM[51] = 0;


        // REV needs at least four '.'-separated numbers, stored as 4-byte integers at 52..67.
        parts = COM_PORT.REV.Split('.');
        array = BitConverter.GetBytes(uint.Parse(parts[0]));
        COM_PORT.TX_DATA_COM[52] = array[0];
        COM_PORT.TX_DATA_COM[53] = array[1];
        COM_PORT.TX_DATA_COM[54] = array[2];
        COM_PORT.TX_DATA_COM[55] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[1]));
        COM_PORT.TX_DATA_COM[56] = array[0];
        COM_PORT.TX_DATA_COM[57] = array[1];
        COM_PORT.TX_DATA_COM[58] = array[2];
        COM_PORT.TX_DATA_COM[59] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[2]));
        COM_PORT.TX_DATA_COM[60] = array[0];
        COM_PORT.TX_DATA_COM[61] = array[1];
        COM_PORT.TX_DATA_COM[62] = array[2];
        COM_PORT.TX_DATA_COM[63] = array[3];

        array = BitConverter.GetBytes(uint.Parse(parts[3]));
        COM_PORT.TX_DATA_COM[64] = array[0];
        COM_PORT.TX_DATA_COM[65] = array[1];
        COM_PORT.TX_DATA_COM[66] = array[2];
        COM_PORT.TX_DATA_COM[67] = array[3];


        // Name_Device must hold at least 24 characters, or indexing throws. Each char is cast to a
        // byte, so only its low 8 bits are sent.
        chars = COM_PORT.Name_Device.ToCharArray();
        COM_PORT.TX_DATA_COM[68] = (byte)chars[0];
        COM_PORT.TX_DATA_COM[69] = (byte)chars[1];
        COM_PORT.TX_DATA_COM[70] = (byte)chars[2];
        COM_PORT.TX_DATA_COM[71] = (byte)chars[3];

        COM_PORT.TX_DATA_COM[72] = (byte)chars[4];
        COM_PORT.TX_DATA_COM[73] = (byte)chars[5];
        COM_PORT.TX_DATA_COM[74] = (byte)chars[6];
        COM_PORT.TX_DATA_COM[75] = (byte)chars[7];

        COM_PORT.TX_DATA_COM[76] = (byte)chars[8];
        COM_PORT.TX_DATA_COM[77] = (byte)chars[9];
        COM_PORT.TX_DATA_COM[78] = (byte)chars[10];
        COM_PORT.TX_DATA_COM[79] = (byte)chars[11];

        COM_PORT.TX_DATA_COM[80] = (byte)chars[12];
        COM_PORT.TX_DATA_COM[81] = (byte)chars[13];
        COM_PORT.TX_DATA_COM[82] = (byte)chars[14];
        COM_PORT.TX_DATA_COM[83] = (byte)chars[15];

        COM_PORT.TX_DATA_COM[84] = (byte)chars[16];
        COM_PORT.TX_DATA_COM[85] = (byte)chars[17];
        COM_PORT.TX_DATA_COM[86] = (byte)chars[18];
        COM_PORT.TX_DATA_COM[87] = (byte)chars[19];

        COM_PORT.TX_DATA_COM[88] = (byte)chars[20];
        COM_PORT.TX_DATA_COM[89] = (byte)chars[21];
        COM_PORT.TX_DATA_COM[90] = (byte)chars[22];
        COM_PORT.TX_DATA_COM[91] = (byte)chars[23];


        // WIFI_NAME fills a fixed 20-byte slot at 92..111 and needs at least 20 characters.
        chars = COM_PORT.WIFI_NAME.ToCharArray();
        COM_PORT.TX_DATA_COM[92] = (byte)chars[0];
        COM_PORT.TX_DATA_COM[93] = (byte)chars[1];
        COM_PORT.TX_DATA_COM[94] = (byte)chars[2];
        COM_PORT.TX_DATA_COM[95] = (byte)chars[3];

        COM_PORT.TX_DATA_COM[96] = (byte)chars[4];
        COM_PORT.TX_DATA_COM[97] = (byte)chars[5];
        COM_PORT.TX_DATA_COM[98] = (byte)chars[6];
        COM_PORT.TX_DATA_COM[99] = (byte)chars[7];

        COM_PORT.TX_DATA_COM[100] = (byte)chars[8];
        COM_PORT.TX_DATA_COM[101] = (byte)chars[9];
        COM_PORT.TX_DATA_COM[102] = (byte)chars[10];
        COM_PORT.TX_DATA_COM[103] = (byte)chars[11];

        COM_PORT.TX_DATA_COM[104] = (byte)chars[12];
        COM_PORT.TX_DATA_COM[105] = (byte)chars[13];
        COM_PORT.TX_DATA_COM[106] = (byte)chars[14];
        COM_PORT.TX_DATA_COM[107] = (byte)chars[15];

        COM_PORT.TX_DATA_COM[108] = (byte)chars[16];
        COM_PORT.TX_DATA_COM[109] = (byte)chars[17];
        COM_PORT.TX_DATA_COM[110] = (byte)chars[18];
        COM_PORT.TX_DATA_COM[111] = (byte)chars[19];


        // WIFI_PASSWORD fills a fixed 12-byte slot at 112..123 and needs at least 12 characters.
        chars = COM_PORT.WIFI_PASSWORD.ToCharArray();
        COM_PORT.TX_DATA_COM[112] = (byte)chars[0];
        COM_PORT.TX_DATA_COM[113] = (byte)chars[1];
        COM_PORT.TX_DATA_COM[114] = (byte)chars[2];
        COM_PORT.TX_DATA_COM[115] = (byte)chars[3];

        COM_PORT.TX_DATA_COM[116] = (byte)chars[4];
        COM_PORT.TX_DATA_COM[117] = (byte)chars[5];
        COM_PORT.TX_DATA_COM[118] = (byte)chars[6];
        COM_PORT.TX_DATA_COM[119] = (byte)chars[7];

        COM_PORT.TX_DATA_COM[120] = (byte)chars[8];
        COM_PORT.TX_DATA_COM[121] = (byte)chars[9];
        COM_PORT.TX_DATA_COM[122] = (byte)chars[10];
        COM_PORT.TX_DATA_COM[123] = (byte)chars[11];


        // The CRC covers bytes 0..123, everything written before it; a field added before offset
        // 124 is covered automatically, one added after it is not.
        ushort crc = CRC16(COM_PORT.TX_DATA_COM, 124);

        // The low byte goes first, as Modbus does; bytes 126 and 127 pad the frame to 128 bytes.
        COM_PORT.TX_DATA_COM[124] = (byte)crc;
        COM_PORT.TX_DATA_COM[125] = (byte)(crc >> 8);
        COM_PORT.TX_DATA_COM[126] = 0;
        COM_PORT.TX_DATA_COM[127] = 0;


        // Reaching here means every check passed, so the value is 0.
        return STATE_CHECK_SETTINGS;
    }


    /// <summary>
    /// A bitwise CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001, the parameters
    /// of CRC-16/MODBUS. It reads only the first len bytes of the buffer.
    /// </summary>
    private static ushort CRC16(byte[] pDataBytes, ushort len) //CRC入口参数:数据, 数据长度
    {
        // With initial value 0xFFFF, even leading zero bytes change the result.
        ushort crc = 0xFFFF;   // 初始值
        ushort POLYNOMIAL = 0xA001; // 0x8005的反转

        for (int i = 0; i < len; i++)
        {
            // Each byte is XORed into the low end of the register, then shifted out one bit at a
            // time, least significant first.
            crc ^= pDataBytes[i];
            for (int j = 0; j < 8; j++)
            {
                // When the dropped bit is 1, the polynomial is XORed in after the shift. For
                // example, 0xFFFF shifts to 0x7FFF and XOR 0xA001 gives 0xDFFE.
                if ((crc & 0x01) == 0x01)
                {
                    crc >>= 1;
                    crc ^= POLYNOMIAL;
                }
                else
                {
                    crc >>= 1;
                }

            }
        }
        return crc;


    }
}
