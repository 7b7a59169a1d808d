// The example host: does Unity's part for the screen of src/. It builds the scene's objects in code,
// adds the scripts, wires their public fields, runs the player loop and turns typed commands into
// the clicks and typing that the Unity UI would deliver. See README.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Host builds the Main scene's object tree in code and keeps references to its scripts and groups
/// for Do and Screen. A scene load runs Build again, which reassigns every field below to the new
/// objects.
/// </summary>
public class Host
{
    /// <summary>
    /// Build is registered under this name, so "scene Main" tears the objects down at the end of
    /// the frame and builds them afresh.
    /// </summary>
    public const string SCENE = "Main";
    public const string HELP = @"Commands:
  show                      print the screen
  wait SECONDS              let time pass
  click BUTTON              SEARCH, EXPORT, SAVE_SETTINGS, SAVE_REQUESTS, ADD_REQ, MANUAL
  set FIELD VALUE           IP, MASK, GATEWAY, ID: text; SPEED, PARITY, STOP_BIT, PERIOD: an option
  row N FIELD VALUE         ADR, ADR_FR, COUNT_REG: text; FC, COUNT_ATTEMPT, TIMEOUT, ACTION_CONNECT: an option
  delete N | up N | down N  a row's buttons
  scene NAME                switch scene (this one is Main)
  quit";

    public Interface_Control UI;
    public USB_Control COM_PORT;
    public ScrollView_Control REQ_CONTROL;
    public MANUAL MANUAL;
    public Scene_Control SCENES;
    public GameObject CANVAS, TCP_GROUP, RTU_GROUP, SPLASH, CONTENT;

    /// <summary>
    /// Player.Reset must come first: it makes this thread the main thread, and every GameObject
    /// constructor and script attach that Build performs registers with Player.
    /// </summary>
    public Host()
    {
        Player.Reset();
        SceneManager.Register(SCENE, Build);
        Build();
    }

    /// <summary>
    /// A new object starts at the scene root, and SetParent appends it as the parent's last child,
    /// so the order of Node calls fixes each child's index.
    /// </summary>
    private static GameObject Node(string name, GameObject parent, bool active = true)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent.transform);
        obj.SetActive(active);
        return obj;
    }

    private static Text Label(string name, GameObject parent)
    {
        return Node(name, parent).AddComponent<Text>();
    }

    /// <summary>
    /// The RawImage sits on the same object as the InputField, which is where Show looks for the
    /// red colour.
    /// </summary>
    private static InputField Input(string name, GameObject parent)
    {
        GameObject obj = Node(name, parent);
        obj.AddComponent<RawImage>();
        return obj.AddComponent<InputField>();
    }

    /// <summary>Option 0 is the empty choice, then the options in the order of the scripts' mappings.</summary>
    private static Dropdown Choice(string name, GameObject parent, params string[] options)
    {
        GameObject obj = Node(name, parent);
        obj.AddComponent<RawImage>();
        Dropdown dropdown = obj.AddComponent<Dropdown>();
        // With no options nothing is added, not even the empty choice, so REGS starts with an
        // empty list. FC gets "", "1", "2", ..., so picking "1" sets value 1.
        foreach (string option in options.Length > 0 ? options.Prepend("") : options)
            dropdown.options.Add(new Dropdown.OptionData(option));
        return dropdown;
    }

    /// <summary>
    /// Every script is attached and wired before Player runs a frame, so each script's Start
    /// already sees its fields. Start runs in the order the scripts are attached here.
    /// </summary>
    private void Build()
    {
        GameObject canvas = CANVAS = new GameObject("Canvas");
        UI = canvas.AddComponent<Interface_Control>();
        COM_PORT = canvas.AddComponent<USB_Control>();
        Settings_Control settings = canvas.AddComponent<Settings_Control>();
        REQ_CONTROL = canvas.AddComponent<ScrollView_Control>();
        SCREEN_OFF screen_off = canvas.AddComponent<SCREEN_OFF>();
        SCENES = canvas.AddComponent<Scene_Control>();

        UI.Label_State = Label("Label_State", canvas);
        TCP_GROUP = Node("ModBus_TCP_Group", canvas);
        UI.InputField_IP = Input("Input_IP", TCP_GROUP);
        UI.InputField_MASK = Input("Input_MASK", TCP_GROUP);
        UI.InputField_GATEWAY = Input("Input_GATEWAY", TCP_GROUP);
        UI.InputField_ID = Input("Input_ID", TCP_GROUP);
        RTU_GROUP = Node("ModBus_RTU_Group", canvas);
        UI.Dropdown_SPEED = Choice("Dropdown_SPEED", RTU_GROUP, "4800", "9600", "14400", "19200", "28800", "38400", "57600", "115200");
        UI.Dropdown_PARITY = Choice("Dropdown_PARITY", RTU_GROUP, "1", "2", "3");
        UI.Dropdown_STOP_BIT = Choice("Dropdown_STOP_BIT", RTU_GROUP, "1", "2");
        UI.Dropdown_PERIOD_SP = Choice("Dropdown_PERIOD", RTU_GROUP, "20", "50", "100", "250", "500", "1000", "1500", "2000", "3000");
        UI.BUTTON_SEARCH = Node("BUTTON_SEARCH", canvas);
        UI.BUTTON_EXPORT = Node("BUTTON_EXPORT", canvas);
        UI.BUTTON_SAVE_SETTINGS = Node("BUTTON_SAVE_SETTINGS", canvas);
        UI.BUTTON_SAVE_REQUESTS = Node("BUTTON_SAVE_REQUESTS", canvas);
        UI.BUTTON_ADD_REQ = Node("BUTTON_ADD_REQ", canvas);
        // MANUAL lives on its button object rather than the canvas, so hiding that button also
        // leaves the script inactive in the hierarchy.
        MANUAL = Node("BUTTON_MANUAL", canvas).AddComponent<MANUAL>();
        // The popup starts inactive, and Screen prints its text only while it is active.
        UI.INFO_POPUP = Node("INFO_POPUP", canvas, false);
        UI.INFO_POPUP_TEXT = Label("INFO_POPUP_TEXT", UI.INFO_POPUP);
        // One USB_Control instance is shared by all three scripts that reach the port.
        UI.COM_PORT = settings.COM_PORT = REQ_CONTROL.COM_PORT = COM_PORT;
        UI.SETTINGS = settings;
        UI.REQ_CONTROL = settings.REQ_CONTROL = REQ_CONTROL;
        settings.ModBus_TCP_Group = TCP_GROUP;
        settings.ModBus_RTU_Group = RTU_GROUP;

        SPLASH = Node("SPLASH", canvas);
        SPLASH.AddComponent<RawImage>();
        screen_off.obj_pic = SPLASH;

        // Child 0 of the scroll view is the row template; the scripts read its children by index
        // (0, 8, 9, 10) and by name.
        REQ_CONTROL.scrollview = Node("ScrollView", canvas);
        // The template is inactive, and its children in order are N 0, ADR 1, FC 2, ADR_FR 3,
        // COUNT_REG 4, COUNT_ATTEMPT 5, TIMEOUT 6, ACTION_CONNECT 7, STATE 8, ADR_MEM 9 and REGS
        // 10. Screen reads rows by these positions, so inserting a child shifts every later one.
        GameObject row = Node("REQ", REQ_CONTROL.scrollview, false);
        GameObject number = Node("N", row);
        number.AddComponent<RawImage>();
        Label("Text", number);
        // The InputField sits one level below a holder named ADR, so "row N ADR" finds the holder,
        // and Field and Show fall back to its child 0.
        Input("INPUTFIELD_ADR_REQ", Node("ADR", row));
        Choice("FC", row, "1", "2", "3", "4", "5", "6", "15", "16");
        Input("INPUTFIELD_ADR_FR", Node("ADR_FR", row));
        Input("INPUTFIELD_COUNT_REG", Node("COUNT_REG", row));
        Choice("COUNT_ATTEMPT", row, "1", "2", "3", "4", "5");
        Choice("TIMEOUT", row, "50", "100", "250", "500", "1000", "2000", "3000", "5000");
        Choice("ACTION_CONNECT", row, "0", "1", "2");
        Label("Text", Node("STATE", row));
        Label("INPUTFIELD_ADR_MEM", Node("ADR_MEM", row));
        Choice("REGS", row);
        // Content is made after the template, so the template stays child 0 of the scroll view and
        // only created rows are counted under Content.
        CONTENT = REQ_CONTROL.content = Node("Content", REQ_CONTROL.scrollview);
    }

    /// <summary>Carries out one typed command and gives back what it prints.</summary>
    public string Do(string line)
    {
        // The line splits into at most four pieces, so the value of a row command keeps any spaces
        // it has. For example, "row 2 ADR 5" gives row, 2, ADR, 5.
        string[] word = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (word.Length > 0 ? word[0] : "")
            {
                case "":
                    return "";
                case "show":
                    return Screen();
                case "wait":
                    // Frames run in real time at the frame rate, and the invariant culture makes
                    // "0.5" parse the same everywhere.
                    Player.Run(double.Parse(word[1], CultureInfo.InvariantCulture));
                    return "";
                case "click":
                    return Click(word[1]);
                case "set":
                    // A field is looked up as Input_ plus the name in the TCP group, else as
                    // Dropdown_ plus the name in the RTU group. An unknown name yields null, and
                    // Field then throws NullReferenceException.
                    Field(TCP_GROUP.transform.Find("Input_" + word[1]) ?? RTU_GROUP.transform.Find("Dropdown_" + word[1]), word.Length > 2 ? word[2] : "");
                    return "";
                case "row":
                    Field(Row(word[1]).transform.Find(word[2]), word.Length > 3 ? word[3] : "");
                    return "";
                case "delete":
                    // The handlers receive the row's number Text, which is what the row's own
                    // buttons would pass.
                    REQ_CONTROL.onClick_Delete_REQ(Number(Row(word[1])));
                    return "";
                case "up":
                    REQ_CONTROL.onClick_Up_REQ(Number(Row(word[1])));
                    return "";
                case "down":
                    REQ_CONTROL.onClick_Down_REQ(Number(Row(word[1])));
                    return "";
                case "scene":
                    SCENES.swipescenes(word[1]);
                    return "";
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is FormatException || e is NullReferenceException)
        {
            return "? " + line + " (" + e.Message + ")\n";
        }
        // An unknown command word falls out of the switch and reprints the help.
        return "? " + line + "\n" + HELP + "\n";
    }

    private string Click(string button)
    {
        // The button must be a direct child of the canvas. A button whose object or any ancestor
        // is inactive is reported as hidden instead of being clicked.
        GameObject obj = (CANVAS.transform.Find("BUTTON_" + button) ?? throw new FormatException("no button " + button)).gameObject;
        if (!obj.activeInHierarchy)
            return "BUTTON_" + button + " is hidden\n";
        switch (button)
        {
            case "SEARCH":
                UI.ON_INFO_POPUP("Поиск устройства...");
                UI.BTN_SEARCH_CLICK();
                break;
            case "SAVE_SETTINGS":
                UI.ON_INFO_POPUP("Запись настроек...");
                UI.BTN_SAVE_SETTINGS();
                break;
            case "SAVE_REQUESTS":
                UI.ON_INFO_POPUP("Запись запросов...");
                UI.BTN_SAVE_REQUESTS();
                break;
            case "ADD_REQ":
                UI.BTN_ADD_REQ();
                break;
            case "MANUAL":
                MANUAL.Click();
                break;
        }
        return "";
    }

    private GameObject Row(string n)
    {
        // Rows are numbered from 1, so "row 1" is child 0 of Content. A 0 or an over-large N makes
        // GetChild throw ArgumentOutOfRangeException.
        return CONTENT.transform.GetChild(int.Parse(n) - 1).gameObject;
    }

    /// <summary>The row's number text, which its delete, up and down buttons hand over.</summary>
    private static Text Number(GameObject row)
    {
        // N is child 0 of the row, and its Text is N's own child 0.
        return row.transform.GetChild(0).GetChild(0).GetComponent<Text>();
    }

    /// <summary>Typing into a field, or picking the dropdown option with that text.</summary>
    private static void Field(Transform field, string value)
    {
        // An option is matched by its exact text and the first match wins, so setting the empty
        // text picks option 0.
        Dropdown dropdown = field.GetComponent<Dropdown>();
        if (dropdown == null)
            (field.GetComponent<InputField>() ?? field.GetChild(0).GetComponent<InputField>()).text = value;
        else if (dropdown.options.Any(o => o.text == value))
            dropdown.value = dropdown.options.FindIndex(o => o.text == value);
        else
            throw new FormatException("no option " + value);
    }

    /// <summary>A field's text, or the dropdown's picked option, marked when it is painted red.</summary>
    private static string Show(Transform field)
    {
        Dropdown dropdown = field.GetComponent<Dropdown>();
        // The dropdown takes precedence. Otherwise the InputField is on the field itself or on its
        // first child, and its RawImage is on that same object.
        Component shown = (Component)dropdown ?? field.GetComponent<InputField>() ?? field.GetChild(0).GetComponent<InputField>();
        string text = dropdown != null ? dropdown.options[dropdown.value].text : ((InputField)shown).text;
        return field.gameObject.name + "=" + text + (shown.GetComponent<RawImage>().color.Equals(Color.red) ? "(red)" : "");
    }

    public string Screen()
    {
        StringBuilder s = new StringBuilder();
        s.AppendLine("State: " + UI.Label_State.text);
        if (UI.INFO_POPUP.activeSelf)
            s.AppendLine("Popup: " + UI.INFO_POPUP_TEXT.text);
        Transform canvas = CANVAS.transform;
        // Only direct canvas children whose own flag is active are listed, with the seven-letter
        // BUTTON_ prefix removed, so BUTTON_SEARCH shows as SEARCH.
        s.AppendLine("Buttons: " + string.Join(" ", Enumerable.Range(0, canvas.childCount).Select(canvas.GetChild)
            .Where(t => t.gameObject.name.StartsWith("BUTTON_") && t.gameObject.activeSelf).Select(t => t.gameObject.name.Substring(7))));
        if (SPLASH.activeSelf)
            s.AppendLine("Splash: alpha " + SPLASH.GetComponent<RawImage>().color.a.ToString("0.00", CultureInfo.InvariantCulture));
        // Fields print in child order, the four TCP inputs then the four RTU dropdowns.
        s.AppendLine("Settings: " + string.Join(" ", new[] { TCP_GROUP, RTU_GROUP }.SelectMany(g => Enumerable.Range(0, g.transform.childCount).Select(g.transform.GetChild)).Select(Show)));
        for (int i = 0; i < CONTENT.transform.childCount; i++)
        {
            Transform row = CONTENT.transform.GetChild(i);
            Transform number = row.GetChild(0);
            Dropdown regs = row.GetChild(10).GetComponent<Dropdown>();
            // A row is starred when its number's image is less than fully opaque. It then shows
            // children 1 to 7 through Show, the STATE text, ADR_MEM, and all REGS options joined
            // by "; ".
            s.AppendLine((number.GetComponent<RawImage>().color.a < 1 ? "*" : " ") + number.GetChild(0).GetComponent<Text>().text + " "
                + string.Join(" ", Enumerable.Range(1, 7).Select(row.GetChild).Select(Show))
                + " | " + row.GetChild(8).GetChild(0).GetComponent<Text>().text
                + " | ADR_MEM=" + row.GetChild(9).GetChild(0).GetComponent<Text>().text
                + " | " + string.Join("; ", regs.options.Select(o => o.text)));
        }
        return s.ToString();
    }

    public static void Main()
    {
        // The console is read on a background thread, so this thread keeps running frames while
        // input is awaited. All script calls, and the continuations Reset queues to this thread,
        // stay on it.
        Host host = new Host();
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Add(line);
            // At the end of input the main loop exits once every line already queued has been
            // handled.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        Console.WriteLine(HELP);
        while (!lines.IsCompleted)
        {
            if (!lines.TryTake(out string line))
                Player.Run(0);
            else if (line.Trim() == "quit")
                break;
            else
                Console.Write(host.Do(line));
        }
    }
}
