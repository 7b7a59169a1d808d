/*
 * Keeps the main configuration screen in step with the USB_Control link and runs its save and
 * search buttons. Each frame, Update reads COM_PORT's connection state and received-data flags,
 * fills the fields, dropdowns and request list, then shows or hides buttons from the lock flags.
 * The async click handlers wait until COM_PORT.Stream_Busy is false, check the entered data, then
 * run a ready request followed by a write. They report each outcome through the info popup's text
 * and hide the popup after fixed delays.
 */
using UnityEngine.UI;
using System.Threading.Tasks;
using UnityEngine;


public class Interface_Control : MonoBehaviour
{



    //Настройки главной страницы 
    public USB_Control COM_PORT;
    public Settings_Control SETTINGS;
    public ScrollView_Control REQ_CONTROL;
    public Text Label_State;
    public InputField InputField_IP;
    public InputField InputField_MASK;
    public InputField InputField_GATEWAY;
    public InputField InputField_ID;
    public Dropdown Dropdown_SPEED;
    public Dropdown Dropdown_PARITY;
    public Dropdown Dropdown_STOP_BIT;
    public Dropdown Dropdown_PERIOD_SP;
    public GameObject BUTTON_SEARCH;
    public GameObject BUTTON_EXPORT;
    public GameObject BUTTON_SAVE_SETTINGS;
    public GameObject BUTTON_SAVE_REQUESTS;
    public GameObject BUTTON_ADD_REQ;
    /// <summary>
    /// LOCK_BTN_SEARCH starts false, so only the search button is visible at first. The other locks
    /// start true and are cleared once the connection state reads "OK".
    /// </summary>
    private bool LOCK_BTN_SEARCH;
    private bool LOCK_BTN_SAVE_SETTINGS = true;
    private bool LOCK_BTN_SAVE_REQUESTS = true;
    private bool LOCK_BTN_EXPORT = true;
    private bool LOCK_TCP_GROUP = true;
    private bool LOCK_RTU_GROUP = true;
    private bool LOCK_BTN_ADD_REQ = true;
    /// <summary>
    /// These hold the last step a save reached, such as "TABLE_OK" or "REQ_WRITE_REQUESTS_ERROR",
    /// and are overwritten on each click.
    /// </summary>
    public string state_save_req;
    public string state_save_settings;
    public GameObject INFO_POPUP;
    public Text INFO_POPUP_TEXT;


    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

        if (COM_PORT.Connect_State == "OK")
        {
            Label_State.fontSize = 20;
            Label_State.text = "Подключено";
            LOCK_BTN_SAVE_REQUESTS = false;
            LOCK_BTN_SAVE_SETTINGS = false;
            LOCK_TCP_GROUP = false;
            LOCK_RTU_GROUP = false;
            LOCK_BTN_ADD_REQ = false;
            LOCK_BTN_EXPORT = false;
            LOCK_BTN_SEARCH = true;
        }
        // On "NOT", NEED_SETINGS and NEED_REQ are raised on COM_PORT and every lock except search
        // is set. The "NOT_COM_PORTS" and "NOT_DEVICE" states below change only the label, so they
        // leave the lock flags as they were.
        if (COM_PORT.Connect_State == "NOT")
        {
            Label_State.fontSize = 20;
            Label_State.text = "Нет соединения";

            COM_PORT.NEED_SETINGS = true;
            COM_PORT.NEED_REQ = true;

            LOCK_BTN_SEARCH = false;
            LOCK_BTN_ADD_REQ = true;
            LOCK_BTN_EXPORT = true;
            LOCK_BTN_SAVE_SETTINGS = true;
            LOCK_BTN_SAVE_REQUESTS = true;
        }

        if (COM_PORT.Connect_State == "NOT_COM_PORTS")
        {
            Label_State.fontSize = 16;
            Label_State.text = "Нет доступных COM портов";
        }

        if (COM_PORT.Connect_State == "NOT_DEVICE")
        {
            Label_State.fontSize = 16;
            Label_State.text = "Устройство не найдено";
        }

        // Device settings come in as strings. Each known string maps to a dropdown index, for
        // example SPEED "19200" gives 4 and PERIOD_SP "250" gives 4. A value with no match leaves
        // that dropdown as it was, and no branch here sets index 0.
        if (COM_PORT.SETTINGS_RECIEVED)
        {
            InputField_IP.text = COM_PORT.IP;
            InputField_MASK.text = COM_PORT.MASK;
            InputField_GATEWAY.text = COM_PORT.GATEWAY;
            InputField_ID.text = COM_PORT.ID;

            // Настройки RTU

            if (COM_PORT.SPEED == "4800")
            {
                Dropdown_SPEED.value = 1;
            }
            if (COM_PORT.SPEED == "9600")
            {
                Dropdown_SPEED.value = 2;
            }
            if (COM_PORT.SPEED == "14400")
            {
                Dropdown_SPEED.value = 3;
            }
            if (COM_PORT.SPEED == "19200")
            {
                Dropdown_SPEED.value = 4;
            }
            if (COM_PORT.SPEED == "28800")
            {
                Dropdown_SPEED.value = 5;
            }
            if (COM_PORT.SPEED == "38400")
            {
                Dropdown_SPEED.value = 6;
            }
            if (COM_PORT.SPEED == "57600")
            {
                Dropdown_SPEED.value = 7;
            }
            if (COM_PORT.SPEED == "115200")
            {
                Dropdown_SPEED.value = 8;
            }

            if (COM_PORT.PARITY == "1")
            {
                Dropdown_PARITY.value = 1;
            }
            if (COM_PORT.PARITY == "2")
            {
                Dropdown_PARITY.value = 2;
            }
            if (COM_PORT.PARITY == "3")
            {
                Dropdown_PARITY.value = 3;
            }

            if (COM_PORT.STOP_BIT == "1")
            {
                Dropdown_STOP_BIT.value = 1;
            }
            if (COM_PORT.STOP_BIT == "2")
            {
                Dropdown_STOP_BIT.value = 2;
            }

            if (COM_PORT.PERIOD_SP == "20")
            {
                Dropdown_PERIOD_SP.value = 1;
            }
            if (COM_PORT.PERIOD_SP == "50")
            {
                Dropdown_PERIOD_SP.value = 2;
            }
            if (COM_PORT.PERIOD_SP == "100")
            {
                Dropdown_PERIOD_SP.value = 3;
            }
            if (COM_PORT.PERIOD_SP == "250")
            {
                Dropdown_PERIOD_SP.value = 4;
            }
            if (COM_PORT.PERIOD_SP == "500")
            {
                Dropdown_PERIOD_SP.value = 5;
            }
            if (COM_PORT.PERIOD_SP == "1000")
            {
                Dropdown_PERIOD_SP.value = 6;
            }
            if (COM_PORT.PERIOD_SP == "1500")
            {
                Dropdown_PERIOD_SP.value = 7;
            }
            if (COM_PORT.PERIOD_SP == "2000")
            {
                Dropdown_PERIOD_SP.value = 8;
            }
            if (COM_PORT.PERIOD_SP == "3000")
            {
                Dropdown_PERIOD_SP.value = 9;
            }
            // Clearing the flag makes this copy run once per batch of received settings, so the
            // user can then edit the fields without them being overwritten every frame.
            COM_PORT.SETTINGS_RECIEVED = false;
        }


        if (COM_PORT.REQ_RECIEVED)
        {
            // Rows are built only when the list is empty and the device reported at least one
            // request, so a repeated receipt does not add duplicate rows. The flag is cleared
            // either way, so data that arrives while rows already exist is not shown.
            if (REQ_CONTROL.content.transform.childCount == 0 && COM_PORT.COUNT_REQ > 0)
            {
                for (int i = 0; i < COM_PORT.COUNT_REQ; i++)
                {
                    REQ_CONTROL.ADD_REQ();
                    // ADD_REQ creates a row first, and ADD_REQ_DATA then fills the row at index i
                    // from ARRAY_REQ[i].
                    REQ_CONTROL.ADD_REQ_DATA(i, COM_PORT.ARRAY_REQ[i].ADR, COM_PORT.ARRAY_REQ[i].FC, COM_PORT.ARRAY_REQ[i].ADR_FIRST_REG,
                                                COM_PORT.ARRAY_REQ[i].NUMBER_REG, COM_PORT.ARRAY_REQ[i].SET_ATTEMPT,
                                                  COM_PORT.ARRAY_REQ[i].SET_TIMEOUT, COM_PORT.ARRAY_REQ[i].CLEAR_BUFF);
                }

            }

            COM_PORT.REQ_RECIEVED = false;

        }

        // The lock flags are turned into visibility on every frame, after the state handling
        // above, so a state change shows up on screen in the same frame.
        if (LOCK_BTN_SEARCH)
        { BUTTON_SEARCH.SetActive(false); }
        else
        { BUTTON_SEARCH.SetActive(true); }

        if (LOCK_BTN_EXPORT)
        { BUTTON_EXPORT.SetActive(false); }
        else
        { BUTTON_EXPORT.SetActive(true); }

        if (LOCK_BTN_SAVE_REQUESTS)
        { BUTTON_SAVE_REQUESTS.SetActive(false); }
        else
        { BUTTON_SAVE_REQUESTS.SetActive(true); }

        if (LOCK_BTN_SAVE_SETTINGS)
        { BUTTON_SAVE_SETTINGS.SetActive(false); }
        else
        { BUTTON_SAVE_SETTINGS.SetActive(true); }

        if (LOCK_BTN_ADD_REQ)
        { BUTTON_ADD_REQ.SetActive(false); }
        else
        { BUTTON_ADD_REQ.SetActive(true); }

    }
    public async void ON_INFO_POPUP(string text)
    {
        INFO_POPUP.SetActive(true);
        INFO_POPUP_TEXT.text = text;

    }
    /// <summary>
    /// After the search is started, the popup is hidden two seconds later whatever the search
    /// returned.
    /// </summary>
    public async void BTN_SEARCH_CLICK()
    {
        await Task.Delay(100);
        COM_PORT.Search_COM_Click();
        await Task.Delay(2000);
        INFO_POPUP.SetActive(false);
    }
    public void BTN_ADD_REQ()
    {
        REQ_CONTROL.ADD_REQ();
    }

    public async void BTN_SAVE_SETTINGS()
    {
        await Task.Delay(100);
        // Polls every millisecond until COM_PORT finishes its current exchange, so the settings
        // write does not overlap another transfer.
        while (COM_PORT.Stream_Busy)
        {
            await Task.Delay(1);
        }

        // CHECK_SETTINGS must return 0 for the data to count as valid. Any other value ends the
        // save after a one-second error message, and nothing is sent.
        if (SETTINGS.CHECK_SETTINGS() == 0)
        {
            state_save_settings = "SETTINGS_OK";
        }
        else
        {
            state_save_settings = "ERROR_IN_SETTINGS";
            INFO_POPUP_TEXT.text = "Ошибка записи настроек";
            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
            return;
        }
        if (COM_PORT.REQ_WRITE_SETTINGS() == "READY")
        {
            state_save_settings = "REQ_WRITE_SETTINGS_OK";
        }
        else
        {
            state_save_settings = "REQ_WRITE_SETTINGS_ERROR";
            INFO_POPUP_TEXT.text = "Ошибка записи запросов";
            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
            return;
        }

        // WRITE_SETTINGS's result replaces the state. Only "SETTINGS_RECORDED" raises
        // NEED_SETINGS, after a one-second delay. Any string other than the two checked below
        // shows no new text, but the popup is still hidden one second later.
        state_save_settings = COM_PORT.WRITE_SETTINGS();

        if (state_save_settings == "SETTINGS_RECORDED")
        {
            INFO_POPUP_TEXT.text = "Настройки успешно записаны";
            await Task.Delay(1000);
            COM_PORT.NEED_SETINGS = true;
        }

        if (state_save_settings == "SETTINGS_NOT_RECORDED")
        {
            INFO_POPUP_TEXT.text = "Ошибка записи настроек";
            await Task.Delay(1000);
        }

        await Task.Delay(1000);
        INFO_POPUP.SetActive(false);

    }

    public async void BTN_SAVE_REQUESTS()
    {
        await Task.Delay(100);
        while (COM_PORT.Stream_Busy)
        {
            await Task.Delay(1);
        }

        // CHECK_TABLE_REQ returning 0 marks the request table as valid. Any other value stops here
        // before anything is sent to the device.
        if (REQ_CONTROL.CHECK_TABLE_REQ() == 0)
        {
            state_save_req = "TABLE_OK";
        }
        else
        {
            state_save_req = "ERROR_IN_TABLE";
            INFO_POPUP_TEXT.text = "Ошибка! Проверьте таблицу запросов";
            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
            return;
        }

        if (COM_PORT.REQ_WRITE_REQUESTS() == "READY")
        {
            state_save_req = "REQ_WRITE_REQUESTS_OK";
        }
        else
        {
            state_save_req = "REQ_WRITE_REQUESTS_ERROR";
            INFO_POPUP_TEXT.text = "Ошибка записи запросов";
            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
            return;
        }

        state_save_req = COM_PORT.WRITE_REQUESTS(REQ_CONTROL.NUMBER_REQ);
        // Stream_Busy is held true from the write until the end of this method, so another save
        // handler waiting in its polling loop stays blocked during the message delays. Returns
        // before this point leave the flag untouched.
        COM_PORT.Stream_Busy = true;

        if (state_save_req == "REQ_RECORDED")
        {
            INFO_POPUP_TEXT.text = "Запросы успешно записаны";

            // On success the rows are removed, and NEED_REQ is raised three seconds later. When
            // the device's requests are received again, the empty list lets the check above
            // rebuild it.
            for (int i = 0; i < REQ_CONTROL.NUMBER_REQ; i++)
            {
                REQ_CONTROL.DELETE_REQ(i);
            }

            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
            await Task.Delay(2000);
            COM_PORT.NEED_REQ = true;
            INFO_POPUP.SetActive(false);
        }

        // Any result other than "REQ_RECORDED" or these three shows no message, but still reaches
        // the line that releases Stream_Busy.
        if (state_save_req == "NOT_ANSWER" || state_save_req == "ERROR" || state_save_req == "NOT_READY")
        {
            INFO_POPUP_TEXT.text = "Ошибка записи запросов";
            await Task.Delay(1000);
            INFO_POPUP.SetActive(false);
        }

        COM_PORT.Stream_Busy = false;
    }
}
