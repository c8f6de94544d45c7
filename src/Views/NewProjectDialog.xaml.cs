/*
 * Collects a project name, key and local path, optionally prefilled from an existing project for
 * editing. The entered values are exposed as Result after the user confirms with DialogResult
 * true.
 */
using System;
using System.Windows;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Models;

namespace ProjectFlow.Agent.Views;

public partial class NewProjectDialog : Window
{
    public LocalProject? Result { get; private set; }

    public NewProjectDialog(Window owner, LocalProject? existing = null)
    {
        InitializeComponent();
        Owner = owner;
        if (existing is not null)
        {
            NameTextBox.Text = existing.Name;
            ProjectKeyTextBox.Text = existing.ProjectKey;
            LocalPathSelector.SelectedPath = existing.LocalPath;
            DialogTitle.Text = "Editar projeto";
            Title = "Editar projeto";
            ConfirmButton.Content = "Salvar";
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        // The key is trimmed and lowercased, so " ProjectFlow " is stored as "projectflow".
        var key = ProjectKeyTextBox.Text.Trim().ToLowerInvariant();
        // The path is optional. A null selection becomes an empty string and is not validated.
        var path = LocalPathSelector.SelectedPath?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            DevToolsMessageBox.Warning(this, "Informe o nome do projeto.", "Aviso");
            return;
        }
        if (string.IsNullOrWhiteSpace(key))
        {
            DevToolsMessageBox.Warning(this, "Informe a chave do projeto (ex: projectflow).", "Aviso");
            return;
        }

        // A new ProjectId is generated every time, even when editing, so the existing project's id
        // is not carried into Result.
        Result = new LocalProject
        {
            ProjectId = Guid.NewGuid(),
            Name = name,
            ProjectKey = key,
            LocalPath = path
        };

        // Result is set only here. On cancel or failed validation it keeps its previous value,
        // null unless an earlier confirm set it.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
