/*
 * Keeps a scrollable table of request rows and ties each row to the entry of COM_PORT.ARRAY_REQ at
 * the same index. Every frame, Update refreshes each row's number, state label and highlight. It
 * then walks the rows in order, handing out consecutive addresses from two static counters and
 * rebuilding each row's dropdown of per-register values. CHECK_TABLE_REQ validates the rows,
 * copies their fields into the request array and returns an error count. ADD_REQ_DATA fills a row
 * from stored values using the same index mappings in reverse. Because row order is the array
 * index, moving a row changes both its request entry and its allocated address.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ScrollView_Control : MonoBehaviour
{
    /// <summary>
    /// Set by CHECK_TABLE_REQ to the number of rows present when the table was last checked.
    /// </summary>
    public int NUMBER_REQ;

    /// <summary>
    /// Its first child is the template that ADD_REQ clones for each new row.
    /// </summary>
    public GameObject scrollview;
    /// <summary>
    /// Parent of the request rows; a row's sibling index is its index into COM_PORT.ARRAY_REQ and
    /// its displayed number minus one.
    /// </summary>
    public GameObject content;
    /// <summary>
    /// Static allocation cursors shared by every instance. GET_MEM_MAP advances them, and
    /// Update_MEM puts them back to these bases after each pass.
    /// </summary>
    private static int DATA_INPUT = 45000;
    private static int DATA_OUTPUT = 46000;
    private static int COUNT_REG_INPUT = 0;
    private static int COUNT_REG_OUTPUT = 0;

    /// <summary>
    /// Normal field background; CHECK_TABLE_REQ restores it when a field that was marked red
    /// becomes valid.
    /// </summary>
    private Color32 Color_cell = new Color32(37, 42, 74, 255);

    private Transform content_transform;
    private Transform scrollview_transform;

    /// <summary>
    /// Driver whose ARRAY_REQ, ACTIVE_REQ and COUNT_REQ are read and written by row index.
    /// </summary>
    public USB_Control COM_PORT;

    private GameObject REQ;

    private GameObject obj_N;
    private GameObject obj_N_Text;
    private GameObject obj_STATE;
    private GameObject obj_STATE_Text;
    private Dropdown DropDown_REGS;

    Text Text_NUMBER_REQ;
    Text Text_STATE_REQ;

    private int childCount;

    /// <summary>
    /// Error tally for one CHECK_TABLE_REQ pass, reset at its start and returned at its end.
    /// </summary>
    private int STATE_CHECK_REQ;

    // Start is called before the first frame update
    void Start()
    {
        content_transform = content.transform;
        scrollview_transform = scrollview.transform;

        // Start sets the allocation counters to the same bases that Update_MEM restores at the end
        // of every frame, so the first frame's addresses match the later ones.
        DATA_INPUT = 45000;
        DATA_OUTPUT = 46000;
        COUNT_REG_INPUT = 0;
        COUNT_REG_OUTPUT = 0;
    }

    // Update is called once per frame
    void Update()
    {
        Update_N_ACTIVE_STATE();
        // Runs after the labels are refreshed and redoes the whole allocation each frame, so
        // addresses follow count edits and row moves within one frame.
        Update_MEM();
    }

    /// <summary>
    /// Builds the row's value dropdown with one "address-&gt;" entry per register, or per 16-bit
    /// word for bit functions. The start address is parsed from the text of the row's child 9,
    /// which Update_MEM writes just before calling this. int.Parse here has no catch, so
    /// non-numeric text throws out of the call.
    /// </summary>
    public void CREATE_REGS_FIELDS(int i, int FC, int COUNT_REG)
    {
        childCount = content.transform.childCount;
        REQ = content.transform.GetChild(i).gameObject;
        DropDown_REGS = REQ.transform.GetChild(10).GetComponent<Dropdown>();

        int ADR_MEM = int.Parse(REQ.transform.GetChild(9).transform.GetChild(0).GetComponent<Text>().text);

        switch (FC)
        {
            case 1:
            case 2:
            case 5:
            case 15:
                {
                    // Bit functions pack 16 bits per word, so the count is rounded up to whole
                    // words. Example: 20 bits gives 20/16+1 = 2 entries, 32 bits gives exactly 2.
                    if (COUNT_REG % 16 >= 1) { COUNT_REG = ((COUNT_REG / 16) + 1); }
                    else if ((COUNT_REG % 16) == 0) { COUNT_REG /= 16; }
                }
                break;
        }

        // A filled list is left as it is while its length and first address still match the row;
        // a changed register count or function code rebuilds it.
        if (DropDown_REGS.options.Count == COUNT_REG && (COUNT_REG == 0 || DropDown_REGS.options[0].text.StartsWith(ADR_MEM.ToString())))
            return;
        // Options are only rebuilt past the early return. Unchanged rows keep the " = value"
        // labels that FILL_DATA_REGS wrote, because those labels also begin with the address.
        DropDown_REGS.options.Clear();

        int COUNTER = 0;

        // Each supported function code adds exactly one option per pass. A code outside 1–6, 15
        // and 16 adds none, which leaves an empty list. Example: FC 3, count 3, address 45010
        // gives "45010->", "45011->", "45012->".
        for (int j = 0; j < COUNT_REG; j++)
        {
            switch (FC)
            {
                case 1:
                case 5:
                case 15:
                    {
                        DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_MEM + COUNTER).ToString() + "->"));
                    }
                    break;
            }

            switch (FC)
            {
                case 2:
                    {
                        DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_MEM + COUNTER).ToString() + "->"));
                    }
                    break;

                case 4:
                    {
                        DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_MEM + COUNTER).ToString() + "->"));
                    }
                    break;

                case 3:
                case 6:
                case 16:
                    {
                        DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_MEM + COUNTER).ToString() + "->"));
                    }
                    break;
            }

            COUNTER++;
        }
    }

    /// <summary>
    /// Replaces each option label with "address = value", taking values from the driver's REGS list
    /// for the request at the same row index. Must follow CREATE_REGS_FIELDS, because it writes
    /// into existing options by position and never adds any.
    /// </summary>
    public void FILL_DATA_REGS(int i, int FC, int COUNT_REG)
    {
        childCount = content.transform.childCount;
        REQ = content.transform.GetChild(i).gameObject;
        DropDown_REGS = REQ.transform.GetChild(10).GetComponent<Dropdown>();

        // Any exception in the body is swallowed and the labels written so far stay as they are.
        // This covers an unparsable address, and REGS or options shorter than the loop count.
        try
        {
            int ADR_MEM = int.Parse(REQ.transform.GetChild(9).transform.GetChild(0).GetComponent<Text>().text);

            // Labels are touched only once the driver has made this request's value list, when it
            // read the table.
            if (COM_PORT.ARRAY_REQ[i].REGS.Count != 0)
            {
                int COUNTER = 0;

                // Word functions use one REGS entry per register. Bit functions first convert the
                // bit count to words, the same way CREATE_REGS_FIELDS does, so both loops cover
                // the same number of options.
                switch (FC)
                {
                    case 3:
                    case 4:
                    case 6:
                    case 16:
                        {
                            for (int j = 0; j < COUNT_REG; j++)
                            {
                                switch (FC)
                                {
                                    case 4:
                                        {
                                            // Example: address 45000, REGS[2] = 17 sets option 2
                                            // to "45002 = 17".
                                            DropDown_REGS.options[COUNTER].text = (ADR_MEM + COUNTER).ToString() + " = " + COM_PORT.ARRAY_REQ[i].REGS[COUNTER].ToString();
                                        }
                                        break;

                                    case 3:
                                    case 6:
                                    case 16:
                                        {
                                            DropDown_REGS.options[COUNTER].text = (ADR_MEM + COUNTER).ToString() + " = " + COM_PORT.ARRAY_REQ[i].REGS[COUNTER].ToString();
                                        }
                                        break;
                                }

                                // Updates the dropdown's caption so the currently selected option
                                // shows the new label.
                                DropDown_REGS.RefreshShownValue();

                                COUNTER++;
                            }

                        }
                        break;

                    case 1:
                    case 2:
                    case 5:
                    case 15:
                        {
                            // Same rounding as in CREATE_REGS_FIELDS: 20 bits gives 2 words and 16
                            // bits gives 1, so REGS is read one entry per word.
                            if (COUNT_REG % 16 >= 1) { COUNT_REG = (COUNT_REG / 16 + 1); }
                            else if ((COUNT_REG % 16) == 0) { COUNT_REG /= 16; }

                            for (int j = 0; j < COUNT_REG; j++)
                            {
                                switch (FC)
                                {
                                    case 2:
                                        {
                                            DropDown_REGS.options[COUNTER].text = (ADR_MEM + COUNTER).ToString() + " = " + COM_PORT.ARRAY_REQ[i].REGS[COUNTER].ToString();
                                        }
                                        break;

                                    case 1:
                                    case 5:
                                    case 15:
                                        {
                                            DropDown_REGS.options[COUNTER].text = (ADR_MEM + COUNTER).ToString() + " = " + COM_PORT.ARRAY_REQ[i].REGS[COUNTER].ToString();
                                        }
                                        break;
                                }

                                DropDown_REGS.RefreshShownValue();

                                COUNTER++;
                            }

                        }
                        break;
                }
            }
        }
        catch
        {

        }
    }

    /// <summary>
    /// For each row, sets the state label from the driver's STATE, highlights the row that is
    /// ACTIVE_REQ, and renumbers the row as its index plus one.
    /// </summary>
    public void Update_N_ACTIVE_STATE()
    {
        childCount = content.transform.childCount;

        for (int i = 0; i < childCount; i++)
        {
            REQ = content.transform.GetChild(i).gameObject;
            obj_N = REQ.transform.GetChild(0).gameObject;

            obj_STATE = REQ.transform.GetChild(8).gameObject;
            obj_STATE_Text = obj_STATE.transform.GetChild(0).gameObject;

            Text_STATE_REQ = obj_STATE_Text.GetComponent<Text>();

            // STATE 0 and values above 11 leave the label as it was. The label text is chosen by
            // code here, not received from the driver.
            if (COM_PORT.ARRAY_REQ[i].STATE == 1)
                Text_STATE_REQ.text = "Ошибок нет";

            if ((COM_PORT.ARRAY_REQ[i].STATE > 1) && (COM_PORT.ARRAY_REQ[i].STATE < 11))
                Text_STATE_REQ.text = "Ошибка";

            // This test comes after the 2–10 range test, so STATE 5 first gets the general error
            // text and is then overwritten with its own text.
            if (COM_PORT.ARRAY_REQ[i].STATE == 5)
                Text_STATE_REQ.text = "Ошибка CRC";

            if (COM_PORT.ARRAY_REQ[i].STATE == 11)
                Text_STATE_REQ.text = "Нет связи";

            // The active row gets a semi-transparent highlight and every other row gets the normal
            // cell colour, so the highlight moves as ACTIVE_REQ changes.
            if (COM_PORT.ACTIVE_REQ == i)
            {
                Color32 c = new Color32(0, 173, 181, 127);
                obj_N.GetComponent<RawImage>().color = c;
                obj_N.transform.GetChild(0).GetComponent<Text>().color = Color.white;
            }
            else
            {
                obj_N.GetComponent<RawImage>().color = Color_cell;
                obj_N.transform.GetChild(0).GetComponent<Text>().color = Color.white;
            }

            obj_N_Text = obj_N.transform.GetChild(0).gameObject;
            Text_NUMBER_REQ = obj_N_Text.GetComponent<Text>();
            // The click handlers turn this number back into a child index by subtracting one, so
            // they depend on it being refreshed each frame after rows are added, moved or deleted.
            Text_NUMBER_REQ.text = (i + 1).ToString();
        }
    }

    /// <summary>
    /// Walks the rows top to bottom. It maps the FC dropdown index to a function code, allocates
    /// the row's start address, writes it into the row, then rebuilds and fills the row's value
    /// dropdown.
    /// </summary>
    public void Update_MEM()
    {
        childCount = content.transform.childCount;

        for (int i = 0; i < childCount; i++)
        {
            int FC = 0;
            int COUNT_REG = 0;

            GameObject REQ = content.transform.GetChild(i).gameObject;
            Dropdown DROPDOWN_FC = REQ.transform.Find("FC").gameObject.transform.GetComponent<Dropdown>();

            // Indices 1–6 map to the same function code, 7 to 15 and 8 to 16. The same mapping is
            // used in CHECK_TABLE_REQ and reversed in ADD_REQ_DATA.
            if (DROPDOWN_FC.value == 1)
                FC = 1;

            if (DROPDOWN_FC.value == 2)
                FC = 2;

            if (DROPDOWN_FC.value == 3)
                FC = 3;

            if (DROPDOWN_FC.value == 4)
                FC = 4;

            if (DROPDOWN_FC.value == 5)
                FC = 5;

            if (DROPDOWN_FC.value == 6)
                FC = 6;

            if (DROPDOWN_FC.value == 7)
                FC = 15;

            if (DROPDOWN_FC.value == 8)
                FC = 16;

            InputField INPUTFIELD_COUNT_REG = REQ.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();

            // break, not continue: the first row with an empty or unreadable count or no function
            // code stops allocation for all rows below it for this frame.
            if (INPUTFIELD_COUNT_REG.text == "" || DROPDOWN_FC.value == 0)
                break;

            if (!int.TryParse(INPUTFIELD_COUNT_REG.text, out COUNT_REG))
                break;


            Text INPUTTEXT_ADR_MEM = REQ.transform.Find("ADR_MEM").gameObject.transform.Find("INPUTFIELD_ADR_MEM").GetComponent<Text>();
            // Each row's address depends on the rows above it. Example: row 0 with FC 3 and 10
            // registers gets 45000. Row 1 with FC 4 and 5 registers gets 45010. A row with FC 6
            // and 1 register gets 46000.
            INPUTTEXT_ADR_MEM.text = GET_MEM_MAP(FC, COUNT_REG).ToString();

            // The build must come before the fill, because the fill only relabels options that
            // already exist.
            CREATE_REGS_FIELDS(i, FC, COUNT_REG);
            FILL_DATA_REGS(i, FC, COUNT_REG);
        }

        // The reset also runs after an early break, so the next frame starts allocating from the
        // bases again.
        DATA_INPUT = 45000;
        DATA_OUTPUT = 46000;
    }

    /// <summary>
    /// Returns the current cursor and advances it by the size the request needs. Functions 1–4 use
    /// the input cursor and 5, 6, 15 and 16 the output cursor. Bit functions count in 16-bit words,
    /// rounded up.
    /// </summary>
    public int GET_MEM_MAP(int FC, int COUNT_REG)
    {
        switch (FC)
        {
            case 3:
            case 4:
                {
                    // Example: DATA_INPUT 45000 and 10 registers moves the cursor to 45010 and
                    // returns 45000.
                    DATA_INPUT += COUNT_REG;
                    return DATA_INPUT - COUNT_REG;
                }

            case 6:
            case 16:
                {
                    DATA_OUTPUT += COUNT_REG;
                    return DATA_OUTPUT - COUNT_REG;
                }

            case 1:
            case 2:
                // Example: 20 bits makes the remainder 4, so 2 words: the cursor moves from 45000
                // to 45002 and 45000 is returned. A count of 0 returns the cursor unchanged. A
                // negative count matches neither branch, because C# keeps the sign of the
                // remainder, and falls through to 0.
                if (COUNT_REG % 16 >= 1) { DATA_INPUT += (COUNT_REG / 16) + 1; return DATA_INPUT - ((COUNT_REG / 16) + 1); }
                if ((COUNT_REG % 16) == 0) { DATA_INPUT += (COUNT_REG / 16); return DATA_INPUT - (COUNT_REG / 16); }
                break;

            case 5:
            case 15:
                if (COUNT_REG % 16 >= 1) { DATA_OUTPUT += (COUNT_REG / 16) + 1; return DATA_OUTPUT - ((COUNT_REG / 16) + 1); }
                if ((COUNT_REG % 16) == 0) { DATA_OUTPUT += (COUNT_REG / 16); return DATA_OUTPUT - (COUNT_REG / 16); }
                break;
        }

        // Reached for unsupported codes and negative bit counts; no cursor moves.
        return 0;
    }

    /// <summary>
    /// Writes stored request settings into the controls of the existing row i. Each value is mapped
    /// to its dropdown index, the reverse of CHECK_TABLE_REQ. A value with no matching entry leaves
    /// that dropdown unchanged.
    /// </summary>
    public void ADD_REQ_DATA(int i, int ADR, int FC, int ADR_F_REG, int COUNT_REG, int COUNT_ATTEMPT, int TIMEOUT, int ACTION_CONNECT)
    {
        GameObject REQ = content.transform.GetChild(i).gameObject;

        InputField INPUTFIELD_ADR_REQ = REQ.transform.Find("ADR").gameObject.transform.Find("INPUTFIELD_ADR_REQ").GetComponent<InputField>();
        INPUTFIELD_ADR_REQ.text = ADR.ToString();

        Dropdown DROPDOWN_FC = REQ.transform.Find("FC").gameObject.transform.GetComponent<Dropdown>();

        // Function codes 1–6 use the same index, 15 uses 7 and 16 uses 8.
        if (FC == 1)
            DROPDOWN_FC.value = 1;

        if (FC == 2)
            DROPDOWN_FC.value = 2;

        if (FC == 3)
            DROPDOWN_FC.value = 3;

        if (FC == 4)
            DROPDOWN_FC.value = 4;

        if (FC == 5)
            DROPDOWN_FC.value = 5;

        if (FC == 6)
            DROPDOWN_FC.value = 6;

        if (FC == 15)
            DROPDOWN_FC.value = 7;

        if (FC == 16)
            DROPDOWN_FC.value = 8;

        InputField INPUTFIELD_ADR_FR = REQ.transform.Find("ADR_FR").gameObject.transform.Find("INPUTFIELD_ADR_FR").GetComponent<InputField>();
        INPUTFIELD_ADR_FR.text = ADR_F_REG.ToString();

        InputField INPUTFIELD_COUNT_REG = REQ.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();
        INPUTFIELD_COUNT_REG.text = COUNT_REG.ToString();

        Dropdown COUNT_ATTEMPT_DROPDOWN = REQ.transform.Find("COUNT_ATTEMPT").gameObject.transform.GetComponent<Dropdown>();

        // Attempts 1–5 use the same index, matching CHECK_TABLE_REQ storing the index itself as
        // SET_ATTEMPT.
        if (COUNT_ATTEMPT == 1)
            COUNT_ATTEMPT_DROPDOWN.value = 1;

        if (COUNT_ATTEMPT == 2)
            COUNT_ATTEMPT_DROPDOWN.value = 2;

        if (COUNT_ATTEMPT == 3)
            COUNT_ATTEMPT_DROPDOWN.value = 3;

        if (COUNT_ATTEMPT == 4)
            COUNT_ATTEMPT_DROPDOWN.value = 4;

        if (COUNT_ATTEMPT == 5)
            COUNT_ATTEMPT_DROPDOWN.value = 5;

        Dropdown TIMEOUT_DROPDOWN = REQ.transform.Find("TIMEOUT").gameObject.transform.GetComponent<Dropdown>();

        // Timeouts 50, 100, 250, 500, 1000, 2000, 3000 and 5000 map to indices 1–8.
        if (TIMEOUT == 50)
            TIMEOUT_DROPDOWN.value = 1;

        if (TIMEOUT == 100)
            TIMEOUT_DROPDOWN.value = 2;

        if (TIMEOUT == 250)
            TIMEOUT_DROPDOWN.value = 3;

        if (TIMEOUT == 500)
            TIMEOUT_DROPDOWN.value = 4;

        if (TIMEOUT == 1000)
            TIMEOUT_DROPDOWN.value = 5;

        if (TIMEOUT == 2000)
            TIMEOUT_DROPDOWN.value = 6;

        if (TIMEOUT == 3000)
            TIMEOUT_DROPDOWN.value = 7;

        if (TIMEOUT == 5000)
            TIMEOUT_DROPDOWN.value = 8;

        Dropdown ACTION_CONNECT_DROPDOWN = REQ.transform.Find("ACTION_CONNECT").gameObject.transform.GetComponent<Dropdown>();

        // Values 0–2 map to indices 1–3, the reverse of CHECK_TABLE_REQ storing value − 1 as
        // CLEAR_BUFF.
        if (ACTION_CONNECT == 0)
            ACTION_CONNECT_DROPDOWN.value = 1;

        if (ACTION_CONNECT == 1)
            ACTION_CONNECT_DROPDOWN.value = 2;

        if (ACTION_CONNECT == 2)
            ACTION_CONNECT_DROPDOWN.value = 3;
    }

    /// <summary>
    /// Appends a copy of the template row, up to a limit of 100 rows.
    /// </summary>
    public void ADD_REQ()
    {
        childCount = content.transform.childCount;

        if (childCount == 100)
            return;

        // SetParent places the copy after the existing rows, so it is found at the old child
        // count.
        Instantiate(scrollview.transform.GetChild(0).gameObject).transform.SetParent(content_transform);
        REQ = content.transform.GetChild(childCount).gameObject;
        // The copy is activated explicitly, whatever the template's own active state is.
        REQ.SetActive(true);
    }

    /// <summary>
    /// The shown number is one-based, so subtracting one gives the child index. "1" deletes child
    /// 0.
    /// </summary>
    public void onClick_Delete_REQ(Text number_text)
    {
        int number = int.Parse(number_text.text) - 1;
        DELETE_REQ(number);
    }

    /// <summary>
    /// Moves the row one place up, which also moves it to the previous COM_PORT.ARRAY_REQ index and
    /// changes its allocated address on the next Update_MEM.
    /// </summary>
    public void onClick_Up_REQ(Text number_text)
    {
        int number = int.Parse(number_text.text) - 1;
        GameObject DATA = content.transform.GetChild(number).gameObject;
        int child_number = DATA.transform.GetSiblingIndex();
        if (child_number == 0)
            return;
        // The row numbers are refreshed by Update_N_ACTIVE_STATE on the next frame.
        DATA.transform.SetSiblingIndex(child_number - 1);
    }

    /// <summary>
    /// Moves the row one place down by sibling index; its number and address follow on the next
    /// frame.
    /// </summary>
    public void onClick_Down_REQ(Text number_text)
    {
        childCount = content.transform.childCount;
        int number = int.Parse(number_text.text) - 1;
        GameObject DATA = content.transform.GetChild(number).gameObject;
        int child_number = DATA.transform.GetSiblingIndex();
        if (child_number == childCount)
            return;
        DATA.transform.SetSiblingIndex(child_number + 1);
    }

    /// <summary>
    /// Unity's Destroy takes effect at the end of the frame, so the row is still counted among the
    /// children until then.
    /// </summary>
    public void DELETE_REQ(int child_number)
    {
        Destroy(content.transform.GetChild(child_number).gameObject);
    }

    /// <summary>
    /// Validates every row. Each bad field is coloured red and adds one to the tally, and each
    /// valid field is copied into COM_PORT.ARRAY_REQ at the row's index. Returns the tally, so 0
    /// means every field passed. Every row is reset to state 0 and enabled even if it has errors.
    /// </summary>
    public int CHECK_TABLE_REQ()
    {
        STATE_CHECK_REQ = 0;

        childCount = content.transform.childCount;

        NUMBER_REQ = childCount;

        for (int i = 0; i < childCount; i++)
        {
            GameObject REQ = content.transform.GetChild(i).gameObject;

            InputField INPUTFIELD_ADR_REQ = REQ.transform.Find("ADR").gameObject.transform.Find("INPUTFIELD_ADR_REQ").GetComponent<InputField>();
            try
            {
                // Device address must be 1–254. Non-numeric text throws and is counted by the
                // catch below.
                if (int.Parse(INPUTFIELD_ADR_REQ.text) <= 0 || int.Parse(INPUTFIELD_ADR_REQ.text) > 254)
                {
                    STATE_CHECK_REQ++;
                    INPUTFIELD_ADR_REQ.GetComponent<RawImage>().color = Color.red;
                }
                else
                {
                    INPUTFIELD_ADR_REQ.GetComponent<RawImage>().color = Color_cell;

                    // The range check ensures byte.Parse succeeds, and the first byte of the short
                    // is stored as ADR.
                    byte[] my_buf_bytes = BitConverter.GetBytes((short)byte.Parse(INPUTFIELD_ADR_REQ.text));

                    COM_PORT.ARRAY_REQ[i].ADR = my_buf_bytes[0];
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                INPUTFIELD_ADR_REQ.GetComponent<RawImage>().color = Color.red;
            }

            GameObject DROPDOWN_FC = REQ.transform.Find("FC").gameObject;
            Dropdown DROPDOWN_REQ = DROPDOWN_FC.transform.GetComponent<Dropdown>();

            if (DROPDOWN_REQ.value == 0)
            {
                STATE_CHECK_REQ++;
                DROPDOWN_FC.GetComponent<RawImage>().color = Color.red;
            }
            else
            {
                DROPDOWN_FC.GetComponent<RawImage>().color = Color_cell;

                // Stored here before the count check, which reads ARRAY_REQ[i].FC. If the FC
                // dropdown is unset, the count is checked against whatever FC the entry already
                // held.
                if (DROPDOWN_REQ.value == 1)
                    COM_PORT.ARRAY_REQ[i].FC = 1;

                if (DROPDOWN_REQ.value == 2)
                    COM_PORT.ARRAY_REQ[i].FC = 2;

                if (DROPDOWN_REQ.value == 3)
                    COM_PORT.ARRAY_REQ[i].FC = 3;

                if (DROPDOWN_REQ.value == 4)
                    COM_PORT.ARRAY_REQ[i].FC = 4;

                if (DROPDOWN_REQ.value == 5)
                    COM_PORT.ARRAY_REQ[i].FC = 5;

                if (DROPDOWN_REQ.value == 6)
                    COM_PORT.ARRAY_REQ[i].FC = 6;

                if (DROPDOWN_REQ.value == 7)
                    COM_PORT.ARRAY_REQ[i].FC = 15;

                if (DROPDOWN_REQ.value == 8)
                    COM_PORT.ARRAY_REQ[i].FC = 16;
            }

            InputField INPUTFIELD_ADR_FR = REQ.transform.Find("ADR_FR").gameObject.transform.Find("INPUTFIELD_ADR_FR").GetComponent<InputField>();
            try
            {
                // First register address must be 0–65535.
                if (int.Parse(INPUTFIELD_ADR_FR.text) < 0 || int.Parse(INPUTFIELD_ADR_FR.text) > 65535)
                {
                    STATE_CHECK_REQ++;
                    INPUTFIELD_ADR_FR.GetComponent<RawImage>().color = Color.red;
                }
                else
                {
                    INPUTFIELD_ADR_FR.GetComponent<RawImage>().color = Color_cell;

                    byte[] my_buf_bytes = BitConverter.GetBytes(uint.Parse(INPUTFIELD_ADR_FR.text));

                    // Recombines the two low bytes. On a little-endian platform, 300 gives bytes
                    // 44 and 1, and 44 + (1 << 8) = 300.
                    COM_PORT.ARRAY_REQ[i].ADR_FIRST_REG = my_buf_bytes[0] + (my_buf_bytes[1] << 8);
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                INPUTFIELD_ADR_FR.GetComponent<RawImage>().color = Color.red;
            }

            InputField INPUTFIELD_COUNT_REG = REQ.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();

            try
            {
                bool COUNT_REG_ERROR = false;

                // Functions 1–4, 15 and 16 accept counts 1–125. Example: FC 3 with 200 is an
                // error, and FC 3 with 2 passes this test.
                if (((int.Parse(INPUTFIELD_COUNT_REG.text) <= 0) || (int.Parse(INPUTFIELD_COUNT_REG.text) > 125)))
                {
                    if (COM_PORT.ARRAY_REQ[i].FC == 1 || COM_PORT.ARRAY_REQ[i].FC == 2 || COM_PORT.ARRAY_REQ[i].FC == 3 || COM_PORT.ARRAY_REQ[i].FC == 4 || COM_PORT.ARRAY_REQ[i].FC == 15 || COM_PORT.ARRAY_REQ[i].FC == 16)
                    {
                        STATE_CHECK_REQ++;
                        INPUTFIELD_COUNT_REG.GetComponent<RawImage>().color = Color.red;
                        COUNT_REG_ERROR = true;
                    }
                }

                // Runs only if the first test found nothing. Functions 5 and 6 accept exactly 1.
                // Example: FC 6 with 2 passes the first test but fails here, and FC 5 with 0 also
                // fails here.
                if (!COUNT_REG_ERROR && ((int.Parse(INPUTFIELD_COUNT_REG.text) <= 0) || (int.Parse(INPUTFIELD_COUNT_REG.text) > 1)))
                {
                    if (COM_PORT.ARRAY_REQ[i].FC == 5 || COM_PORT.ARRAY_REQ[i].FC == 6)
                    {
                        STATE_CHECK_REQ++;
                        INPUTFIELD_COUNT_REG.GetComponent<RawImage>().color = Color.red;
                        COUNT_REG_ERROR = true;
                    }
                }

                if (!COUNT_REG_ERROR)
                {
                    INPUTFIELD_COUNT_REG.GetComponent<RawImage>().color = Color_cell;

                    byte[] my_buf_bytes = BitConverter.GetBytes(uint.Parse(INPUTFIELD_COUNT_REG.text));

                    // Same two-byte recombination as the register address. The count reaches here
                    // only when it passed the range check for its function code, or when the code
                    // has no range rule.
                    COM_PORT.ARRAY_REQ[i].NUMBER_REG = my_buf_bytes[0] + (my_buf_bytes[1] << 8);
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                INPUTFIELD_COUNT_REG.GetComponent<RawImage>().color = Color.red;
            }

            GameObject DROPDOWN_COUNT_ATTEMPT = REQ.transform.Find("COUNT_ATTEMPT").gameObject;
            Dropdown COUNT_ATTEMPT_DROPDOWN = DROPDOWN_COUNT_ATTEMPT.transform.GetComponent<Dropdown>();

            if (COUNT_ATTEMPT_DROPDOWN.value == 0)
            {
                STATE_CHECK_REQ++;
                DROPDOWN_COUNT_ATTEMPT.GetComponent<RawImage>().color = Color.red;
            }
            else
            {
                DROPDOWN_COUNT_ATTEMPT.GetComponent<RawImage>().color = Color_cell;

                // The dropdown index is stored directly as the attempt count.
                COM_PORT.ARRAY_REQ[i].SET_ATTEMPT = COUNT_ATTEMPT_DROPDOWN.value;
            }

            GameObject DROPDOWN_TIMEOUT = REQ.transform.Find("TIMEOUT").gameObject;
            Dropdown DROPDOWN_TIMEOUT_REQ = DROPDOWN_TIMEOUT.transform.GetComponent<Dropdown>();

            if (DROPDOWN_TIMEOUT_REQ.value == 0)
            {
                STATE_CHECK_REQ++;
                DROPDOWN_TIMEOUT.GetComponent<RawImage>().color = Color.red;
            }
            else
            {
                DROPDOWN_TIMEOUT.GetComponent<RawImage>().color = Color_cell;

                // Indices 1–8 become timeouts of 50 to 5000, the values ADD_REQ_DATA maps back.
                if (DROPDOWN_TIMEOUT_REQ.value == 1)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 50;

                if (DROPDOWN_TIMEOUT_REQ.value == 2)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 100;

                if (DROPDOWN_TIMEOUT_REQ.value == 3)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 250;

                if (DROPDOWN_TIMEOUT_REQ.value == 4)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 500;

                if (DROPDOWN_TIMEOUT_REQ.value == 5)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 1000;

                if (DROPDOWN_TIMEOUT_REQ.value == 6)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 2000;

                if (DROPDOWN_TIMEOUT_REQ.value == 7)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 3000;

                if (DROPDOWN_TIMEOUT_REQ.value == 8)
                    COM_PORT.ARRAY_REQ[i].SET_TIMEOUT = 5000;
            }

            GameObject DROPDOWN_CLEAR_BUFF = REQ.transform.Find("ACTION_CONNECT").gameObject;
            Dropdown DROPDOWN_CLEAR_BUFF_ACK = DROPDOWN_CLEAR_BUFF.transform.GetComponent<Dropdown>();

            if (DROPDOWN_CLEAR_BUFF_ACK.value == 0)
            {
                STATE_CHECK_REQ++;
                DROPDOWN_CLEAR_BUFF.GetComponent<RawImage>().color = Color.red;
            }
            else
            {
                DROPDOWN_CLEAR_BUFF.GetComponent<RawImage>().color = Color_cell;

                // Index 1–3 becomes 0–2.
                COM_PORT.ARRAY_REQ[i].CLEAR_BUFF = (byte)(DROPDOWN_CLEAR_BUFF_ACK.value - 1);
            }

            // Runs for every row regardless of the tally, putting each request back to state 0 and
            // enabled.
            COM_PORT.ARRAY_REQ[i].STATE = 0;
            COM_PORT.ARRAY_REQ[i].CONNECT = 0;
            COM_PORT.ARRAY_REQ[i].ENABLE = 1;
        }

        return STATE_CHECK_REQ;
    }

    public void NEW_VALUE_IN_TABLE_REQ()
    {
        int COUNTER = COM_PORT.COUNT_REQ;
    }
}
