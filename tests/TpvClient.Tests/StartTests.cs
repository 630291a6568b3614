/*
 * Saves login settings first, then opens a fresh window and checks that it shows the three tabs
 * and refills each saved field, including the data bits and the TPV0 TYPE A choice. It also checks
 * defaults that are not saved: the first printer entry, meaning no USB printer, is selected, and
 * the scale stays disabled with its port list inactive.
 */
using System.Windows.Forms;
using BrileVik.Windows.Models;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task TheLoginShowsItsTabsAndWhatWasSavedBefore()
    {
        await new AppSettingsStore().SaveAsync(new SavedLoginSettings
        {
            ServerUrl = "https://tpv.example",
            Username = "caja1",
            Password = "secreto",
            ScaleDataBits = 7,
            ScaleUseTpv0TypeAProtocol = true
        });

        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();

            // There is one tab control, so the first one found is taken.
            var tabs = window.Find<TabControl>(_ => true);
            Assert.Equal(new[] { "Login", "Impresión", "Báscula" }, tabs.TabPages.Cast<TabPage>().Select(x => x.Text));
            Assert.Equal("https://tpv.example", window.Server.Text);
            Assert.Equal("caja1", window.User.Text);
            Assert.Equal("secreto", window.Password.Text);
            Assert.Equal("— No usar impresora Windows USB —", window.Printer.Items[0]);
            Assert.Equal(0, window.Printer.SelectedIndex);
            Assert.Equal("7", window.ScaleDataBits.SelectedItem);
            Assert.True(window.Tpv0TypeA.Checked);
            Assert.False(window.EnableScale.Checked);
            Assert.False(window.ScalePort.Enabled);
        });
    }
}
