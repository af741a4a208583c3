/*
 * Shows the given tab entries in a list dialog so the user can confirm one. The caller reads
 * SelectedTab after the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class EdgeTabPicker : Form
{
    public EdgeTabInfo SelectedTab { get { return list.SelectedItem as EdgeTabInfo; } }

    readonly ListBox list = new ListBox();

    public EdgeTabPicker(List<EdgeTabInfo> tabs)
    {
        Text = "Selecciona la ventana de Edge para Ditto";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 390);

        list.Dock = DockStyle.Fill;
        list.Font = new Font("Segoe UI", 10F);
        foreach (EdgeTabInfo tab in tabs) list.Items.Add(tab);
        // Preselects the first entry whose Url contains a fixed domain. If none matches, it falls
        // back to the first entry. With no entries, nothing is selected.
        for (int i = 0; i < list.Items.Count; i++)
            if (((EdgeTabInfo)list.Items[i]).Url.Contains("dittomusic.com")) { list.SelectedIndex = i; break; }
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;

        Button use = new Button();
        use.Text = "Usar esta pestaña";
        use.Dock = DockStyle.Bottom;
        use.Height = 48;
        use.DialogResult = DialogResult.OK;
        // Keeps the dialog open when nothing is selected, since the button's OK result would
        // otherwise close it with a null SelectedTab.
        use.Click += delegate { if (list.SelectedItem == null) DialogResult = DialogResult.None; };

        Controls.Add(list);
        Controls.Add(use);
        AcceptButton = use;
    }
}
