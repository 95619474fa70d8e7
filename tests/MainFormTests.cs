/*
 * Runs MainForm on its own STA thread and pumps its message loop until the form's only Label reads
 * "  Ready" or about two seconds pass, then closes it. Any exception from the thread or from its
 * UI events fails the test.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SimpleTroubleshooter.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void MainWindowOpensAndLoadsInitialData()
        {
            Exception error = null;
            string status = null;
            var ui = new Thread(() =>
            {
                // Records exceptions from UI event handlers that surface in the message loop
                // rather than in the catch below.
                Application.ThreadException += (s, e) => error = e.Exception;
                try
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        // The loop runs at most 100 passes of 20 ms each, about 2 s in all.
                        // Single() throws if the form holds no Label or more than one.
                        for (int i = 0; i < 100 && status != "  Ready"; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(20);
                            status = form.Controls.OfType<Label>().Single().Text;
                        }
                        form.Close();
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // Windows Forms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();

            Assert.Null(error);
            Assert.Equal("  Ready", status);
        }
    }
}
