/*
 * Drives a Host end to end against devices plugged in through stubs/usb.sh. Each test builds its
 * own Host, plugs a device (a working, silent or broken one) and clicks SEARCH. It then uses Until
 * to let time pass until the rendered screen shows some text, or until the Host's COM_PORT or UI
 * state meets a condition. Connect is the usual opening, and AddOutputRow builds on the two rows
 * it brings. Dispose runs after every test and leaves both port names unplugged for the next one.
 */
using System;
using System.IO.Ports;
using Xunit;
using static Helpers;

/// <summary>The jobs that talk to the gateway stand-in over /dev/ttyUSB0: J2, J3, J4, J5, J7, J9, J10.</summary>
public class DeviceTests : IDisposable
{
    // Made in each test: xunit installs its own synchronization context just before the test
    // method, and the Host must install the main thread's after that.
    private Host host;

    public void Dispose()
    {
        // host and stream_COM can both be null when no Host was built or no port was opened, and
        // the null-conditional operators then skip the close.
        host?.COM_PORT.stream_COM?.Close();
        // Both names are unplugged because some tests plug devices onto ttyUSB1 as well as the
        // default port.
        Usb("unplug ttyUSB0");
        Usb("unplug ttyUSB1");
    }

    /// <summary>Searches with the device attached, until its table is shown.</summary>
    private string Connect()
    {
        Usb("plug device");
        host.Do("click SEARCH");
        // Waiting for row 2's text, not only for the connected state, means the device's whole
        // two-row table has been read and shown.
        return Until(host, "2 ADR=2 ");
    }

    /// <summary>Adds row 3, FC 16 registers 300..302 of slave 5, after the device's two rows.</summary>
    private void AddOutputRow()
    {
        host.Do("click ADD_REQ");
        // The short wait lets the new row be created before its fields are set by row number.
        host.Do("wait 0.05");
        foreach (string field in new[] { "ADR 5", "FC 16", "ADR_FR 300", "COUNT_REG 3", "COUNT_ATTEMPT 2", "TIMEOUT 1000", "ACTION_CONNECT 1" })
            host.Do("row 3 " + field);
    }

    [Fact]
    public void Search_finds_the_device_and_shows_the_buttons_of_a_link()
    {
        host = new Host();
        host.Do("wait 0.05");
        // Before any link exists, only SEARCH and MANUAL are offered; once connected, the link
        // buttons replace SEARCH.
        Assert.Contains("Buttons: SEARCH MANUAL\n", host.Screen());
        Usb("plug device");
        host.Do("click SEARCH");
        string screen = Until(host, "State: Подключено");
        Assert.Contains("Buttons: EXPORT SAVE_SETTINGS SAVE_REQUESTS ADD_REQ MANUAL\n", screen);
    }

    [Fact]
    public void Search_reports_a_port_whose_device_never_answers_and_no_port()
    {
        host = new Host();
        // A silent device lets the port open but never answers, so the search ends in the
        // not-found state with SEARCH offered again.
        Usb("plug silent");
        host.Do("click SEARCH");
        Assert.Contains("Buttons: SEARCH ", Until(host, "State: Устройство не найдено"));
        Usb("unplug");
        // Once every device is unplugged, 2.2 seconds pass before the second search, which then
        // finds no port at all.
        host.Do("wait 2.2");
        host.Do("click SEARCH");
        Until(host, "State: Нет доступных COM портов");
    }

    [Fact]
    public void Search_tries_the_port_after_one_that_fails_to_open()
    {
        host = new Host();
        Usb("plug broken ttyUSB0");
        Usb("plug broken ttyUSB1");
        // The second listed port name, with "/dev/" stripped, is swapped from broken to a working
        // device, so connecting proves the search moved past the first port's failed open.
        string second = SerialPort.GetPortNames()[1].Substring("/dev/".Length);
        Usb("unplug " + second);
        Usb("plug device " + second);
        host.Do("click SEARCH");
        Until(host, "State: Подключено");
    }

    [Fact]
    public void The_device_settings_fill_the_fields()
    {
        host = new Host();
        // Connect alone fills every settings field and COM_PORT.REV; nothing else is clicked or
        // typed.
        Assert.Contains("Settings: Input_IP=192.168.1.10 Input_MASK=255.255.255.0 Input_GATEWAY=192.168.1.1 Input_ID=1 Dropdown_SPEED=9600 Dropdown_PARITY=1 Dropdown_STOP_BIT=1 Dropdown_PERIOD=100\n", Connect());
        Assert.Equal("1.4.0.2", host.COM_PORT.REV);
    }

    [Fact]
    public void The_device_table_fills_the_rows()
    {
        host = new Host();
        string screen = Connect();
        // The trailing " |" ends each row's field list, so a longer value in the last field cannot
        // pass as a prefix match.
        Assert.Contains("1 ADR=1 FC=3 ADR_FR=100 COUNT_REG=4 COUNT_ATTEMPT=3 TIMEOUT=500 ACTION_CONNECT=0 |", screen);
        Assert.Contains("2 ADR=2 FC=1 ADR_FR=0 COUNT_REG=20 COUNT_ATTEMPT=3 TIMEOUT=500 ACTION_CONNECT=0 |", screen);
    }

    [Fact]
    public void Saved_settings_are_read_back_from_the_device()
    {
        host = new Host();
        Connect();
        host.Do("set IP 10.0.0.99");
        host.Do("set SPEED 115200");
        host.Do("set ID 7");
        host.Do("click SAVE_SETTINGS");
        Until(host, "Popup: Настройки успешно записаны");
        // The popup alone does not show the values came back, so the test also waits until
        // COM_PORT.IP holds the new address before checking SPEED and ID.
        Until(host, () => host.COM_PORT.IP == "10.0.0.99");
        Assert.Equal("115200", host.COM_PORT.SPEED);
        Assert.Equal("7", host.COM_PORT.ID);
    }

    [Fact]
    public void A_bad_setting_is_painted_red_and_nothing_is_sent()
    {
        host = new Host();
        Connect();
        // 300 is outside the 0..255 range of an IPv4 octet.
        host.Do("set IP 300.1.1.1");
        host.Do("click SAVE_SETTINGS");
        Assert.Contains("Input_IP=300.1.1.1(red)", Until(host, "Popup: Ошибка записи настроек"));
        Assert.Equal("ERROR_IN_SETTINGS", host.UI.state_save_settings);
    }

    [Fact]
    public void A_saved_table_is_read_back_from_the_device_and_polled()
    {
        host = new Host();
        Connect();
        AddOutputRow();
        // Deleting row 1 leaves the device's old row 2 on top, so after saving it shows as row 1
        // and the added FC 16 row as row 2.
        host.Do("delete 1");
        host.Do("click SAVE_REQUESTS");
        Until(host, "Popup: Запросы успешно записаны");
        // Waiting until the popup has closed and exactly two rows exist lets the screen checks run
        // on the table shown after the save.
        Until(host, () => !host.UI.INFO_POPUP.activeSelf && host.CONTENT.transform.childCount == 2);
        string screen = host.Screen();
        Assert.Contains("1 ADR=2 FC=1 ADR_FR=0 COUNT_REG=20 ", screen);
        Assert.Contains("2 ADR=5 FC=16 ADR_FR=300 COUNT_REG=3 COUNT_ATTEMPT=2 TIMEOUT=1000 ACTION_CONNECT=1 |", screen);
        // An FC 16 row's registers sit in the output area from 46000, and the 20 seconds give
        // polling time to fill in 300..302.
        Until(host, "| ADR_MEM=46000 | 46000 = 300; 46001 = 301; 46002 = 302\n", 20);
    }

    [Fact]
    public void A_bad_row_is_painted_red_and_nothing_is_sent()
    {
        host = new Host();
        Connect();
        // Slave address 0 fails the row check, so the field is painted red and state_save_req
        // records the table error.
        host.Do("row 1 ADR 0");
        host.Do("click SAVE_REQUESTS");
        Assert.Contains("1 ADR=0(red) ", Until(host, "Popup: Ошибка! Проверьте таблицу запросов"));
        Assert.Equal("ERROR_IN_TABLE", host.UI.state_save_req);
    }

    [Fact]
    public void An_empty_table_clears_the_device_table()
    {
        host = new Host();
        Connect();
        host.Do("delete 1");
        host.Do("delete 2");
        host.Do("wait 0.05");
        host.Do("click SAVE_REQUESTS");
        Until(host, "Popup: Запросы успешно записаны");
        // Saving with no rows must end with COM_PORT marking the device table empty and no request
        // pending, and with no rows left on screen.
        Until(host, () => host.COM_PORT.REQ_TABLE_EMPTY && !host.COM_PORT.NEED_REQ);
        Assert.Equal(0, host.CONTENT.transform.childCount);
    }

    [Fact]
    public void The_link_watch_marks_the_polled_row_and_shows_a_lost_link()
    {
        host = new Host();
        Connect();
        // A leading '*' marks the row being polled, and the same screen must report no errors.
        Assert.Contains("| Ошибок нет |", Until(host, "*2 ADR=2 "));
        Usb("unplug");
        Assert.Contains("Buttons: SEARCH MANUAL\n", Until(host, "State: Нет соединения"));
        // After the link is lost, Stream_Busy must not stay set.
        Assert.False(host.COM_PORT.Stream_Busy);
    }

    [Fact]
    public void The_register_lists_show_the_device_values()
    {
        host = new Host();
        Connect();
        // Row 1 (FC 3, 4 registers) takes 45000..45003, and row 2 (FC 1, 20 bits) takes the next
        // two words, because 20 bits need two 16-bit words.
        Until(host, "| ADR_MEM=45000 | 45000 = 100; 45001 = 101; 45002 = 102; 45003 = 103\n", 20);
        Until(host, "| ADR_MEM=45004 | 45004 = 43690; 45005 = 10\n", 20);
    }

    [Fact]
    public void Data_that_comes_with_its_count_is_read_in_place()
    {
        host = new Host();
        // The device is plugged with an extra argument 0 and no Connect call; the same input
        // values must appear, and after an FC 16 row is saved, the output values too.
        Usb("plug device ttyUSB0 0");
        host.Do("click SEARCH");
        Until(host, "| ADR_MEM=45000 | 45000 = 100; 45001 = 101; 45002 = 102; 45003 = 103\n", 20);
        AddOutputRow();
        host.Do("click SAVE_REQUESTS");
        Until(host, "| ADR_MEM=46000 | 46000 = 300; 46001 = 301; 46002 = 302\n", 25);
    }
}
