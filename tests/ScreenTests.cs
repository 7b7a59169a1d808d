/*
 * Checks the screen with no device attached. Each test builds a Host, drives it through Do
 * commands and direct UI calls, and matches the text that Screen renders. AddRows and Row build a
 * table; later tests trace how each row's function code and register count turn into a memory
 * address and a register list, with the input area from 45000 and the output area from 46000. The
 * last tests cover the manual link, read from console output, and reloading a scene.
 */
using System.IO;
using Xunit;
using static Helpers;

/// <summary>The jobs that need no device: J1, J6, J8, J11, J12.</summary>
public class ScreenTests
{
    // Made in each test: xunit installs its own synchronization context just before the test
    // method, and the Host must install the main thread's after that.
    private Host host;

    [Fact]
    public void Splash_fades_out_after_start()
    {
        host = new Host();
        host.Do("wait 1.5");
        // At 1.5 seconds the splash alpha must still read between 0.1 and 0.99; 0.8 seconds later
        // the splash must be gone.
        Assert.Matches(@"Splash: alpha 0\.[1-9]", host.Screen());
        host.Do("wait 0.8");
        Assert.DoesNotContain("Splash", host.Screen());
    }

    private void AddRows(int count)
    {
        host.Do("wait 0.05");
        for (int i = 1; i <= count; i++)
        {
            // Each new row i gets slave address i, so Addresses shows the row order as a list of
            // numbers.
            host.UI.BTN_ADD_REQ();
            host.Do("row " + i + " ADR " + i);
        }
        host.Do("wait 0.05");
    }

    [Fact]
    public void Rows_are_added_moved_and_deleted()
    {
        host = new Host();
        AddRows(3);
        // Moving row 3 up gives 1,3,2; moving row 1 down gives 3,1,2; deleting row 3 leaves 3,1,
        // and the old first row is renumbered as row 2.
        host.Do("up 3");
        host.Do("wait 0.05");
        Assert.Equal("1,3,2", Addresses(host));
        host.Do("down 1");
        host.Do("delete 3");
        host.Do("wait 0.05");
        Assert.Equal("3,1", Addresses(host));
        Assert.Contains(" 2 ADR=1", host.Screen());
    }

    [Fact]
    public void The_first_row_stays_first_the_last_stays_last_and_the_table_stops_at_100()
    {
        host = new Host();
        AddRows(3);
        // Moving the first row up and the last row down change nothing, and 100 more adds stop at
        // 100 rows.
        host.Do("up 1");
        host.Do("down 3");
        host.Do("wait 0.05");
        Assert.Equal("1,2,3", Addresses(host));
        for (int i = 0; i < 100; i++)
            host.UI.BTN_ADD_REQ();
        Assert.Equal(100, host.CONTENT.transform.childCount);
    }

    private void Row(int n, string fc, int count)
    {
        host.Do("row " + n + " FC " + fc);
        host.Do("row " + n + " COUNT_REG " + count);
    }

    [Fact]
    public void Each_row_gets_its_memory_address_and_register_list()
    {
        host = new Host();
        AddRows(3);
        // FC 3 and FC 4 fill the input area in row order: 10 words from 45000, then 5 from 45010.
        // FC 6 goes to the output area at 46000.
        Row(1, "3", 10);
        Row(2, "4", 5);
        Row(3, "6", 2);
        host.Do("wait 0.05");
        string screen = host.Screen();
        Assert.Contains("ADR_MEM=45000 | 45000->; 45001->; 45002->; 45003->; 45004->; 45005->; 45006->; 45007->; 45008->; 45009->\n", screen);
        Assert.Contains("ADR_MEM=45010 | 45010->; 45011->; 45012->; 45013->; 45014->\n", screen);
        Assert.Contains("ADR_MEM=46000 | 46000->; 46001->\n", screen);
        // Shrinking row 1 to 2 words moves row 2 to 45002. Switching row 3 to FC 15 with a count
        // of 2 leaves a single word, since 2 bits fit in one.
        Row(1, "3", 2);
        host.Do("row 3 FC 15");
        host.Do("wait 0.05");
        screen = host.Screen();
        Assert.Contains("ADR_MEM=45000 | 45000->; 45001->\n", screen);
        Assert.Contains("ADR_MEM=45002 | 45002->; 45003->; 45004->; 45005->; 45006->\n", screen);
        Assert.Contains("ADR_MEM=46000 | 46000->\n", screen);
    }

    [Fact]
    public void Bits_take_whole_words_in_the_input_and_output_areas()
    {
        host = new Host();
        AddRows(4);
        // 17 bits need two words (45000..45001) and 16 bits need one (45002); one FC 5 bit takes
        // 46000, and 32 FC 15 bits take 46001..46002.
        Row(1, "1", 17);
        Row(2, "2", 16);
        Row(3, "5", 1);
        Row(4, "15", 32);
        host.Do("wait 0.05");
        string screen = host.Screen();
        Assert.Contains("ADR_MEM=45000 | 45000->; 45001->\n", screen);
        Assert.Contains("ADR_MEM=45002 | 45002->\n", screen);
        Assert.Contains("ADR_MEM=46000 | 46000->\n", screen);
        Assert.Contains("ADR_MEM=46001 | 46001->; 46002->\n", screen);
    }

    [Fact]
    public void A_row_without_a_function_code_stops_the_addresses_below_it()
    {
        host = new Host();
        AddRows(3);
        Row(1, "3", 4);
        // Row 2 gets a count but no function code, so row 3 below it is left with an empty ADR_MEM
        // and register list.
        host.Do("row 2 COUNT_REG 5");
        Row(3, "3", 2);
        host.Do("wait 0.05");
        Assert.Contains("ADR_MEM=45000 | 45000->", host.Screen());
        Assert.Contains("COUNT_REG=2 COUNT_ATTEMPT= TIMEOUT= ACTION_CONNECT= |  | ADR_MEM= | \n", host.Screen());
        host.Do("row 2 FC 3");
        // Row 2 now has FC 3 but an unreadable count "-", and row 1 keeps its address 45000.
        host.Do("row 2 COUNT_REG -");
        host.Do("wait 0.05");
        Assert.Contains("COUNT_REG=4 COUNT_ATTEMPT= TIMEOUT= ACTION_CONNECT= |  | ADR_MEM=45000 |", host.Screen());
    }

    [Fact]
    public void The_manual_button_opens_the_pdf()
    {
        host = new Host();
        host.Do("wait 0.05");
        // Capture collects the line printed for the OpenURL call, and the path after the file URL
        // prefix must name a PDF that exists.
        string url = Capture(() => host.Do("click MANUAL")).Trim();
        Assert.StartsWith("OpenURL: file:///", url);
        Assert.EndsWith("/BSP_stm32mp_1.4.0.PDF", url);
        Assert.True(File.Exists(url.Substring("OpenURL: file:///".Length)), url);
    }

    [Fact]
    public void A_registered_scene_is_built_anew_and_an_unknown_one_logs_an_error()
    {
        host = new Host();
        host.Do("set IP 10.1.1.1");
        // An unknown scene name only logs an error, so the screen keeps the IP typed before it.
        string errors = Capture(() => host.Do("scene Nowhere"), errors: true);
        host.Do("wait 0.05");
        Assert.Contains("ERROR: Scene 'Nowhere'", errors);
        Assert.Contains("Input_IP=10.1.1.1 ", host.Screen());
        Interface_Control before = host.UI;
        // Loading Main builds a new Interface_Control whose fields start empty and whose state
        // shows no link.
        host.Do("scene Main");
        host.Do("wait 0.05");
        Assert.NotSame(before, host.UI);
        Assert.Contains("Input_IP= ", host.Screen());
        Assert.Contains("State: Нет соединения", host.Screen());
    }
}
