using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using DorvaTra.Connector.Core.Models;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI
{
    public partial class DatabaseEditorWindow : FluentWindow
    {
        public DatabaseConfig Database { get; set; }
        public ObservableCollection<string> SuggestedDatabaseNames { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// The database config is edited in place, so changes to server and name apply to the
        /// caller's object even if the dialog is cancelled.
        /// </summary>
        public DatabaseEditorWindow(DatabaseConfig database)
        {
            InitializeComponent();
            Database = database;
            
            // Détecter le serveur si non défini
            if (string.IsNullOrEmpty(Database.Server))
            {
                try
                {
                    var machineName = System.Environment.MachineName;
                    // Example: on machine PC01 the default server becomes PC01\SAGEBAT.
                    Database.Server = $"{machineName}\\SAGEBAT";
                }
                catch (Exception)
                {
                    Database.Server = "NOM_PC\\SAGEBAT";
                }
            }

            // Charger les suggestions pour le nom de la base
            LoadDatabaseSuggestions();

            // Bind DataContext to itself
            DataContext = this;
            
            // Set password
            PasswordBox.Password = Database.Password;
        }

        /// <summary>
        /// Builds the suggestion list; any failure leaves it empty or partial rather than stopping
        /// the window from opening.
        /// </summary>
        private void LoadDatabaseSuggestions()
        {
            try
            {
                string? logicielPath = null;

                // 1. Chercher dans le registre
                string keyName = @"SOFTWARE\Sage\BTGCNCT";
                // The key is read from the 32-bit registry view.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey? subKey = baseKey.OpenSubKey(keyName))
                    {
                        if (subKey != null)
                        {
                            string? exePath = subKey.GetValue("CheminExe") as string;
                            if (!string.IsNullOrEmpty(exePath))
                            {
                                // The stored value may point to the executable or straight to its
                                // folder; both are accepted.
                                if (File.Exists(exePath))
                                {
                                    logicielPath = System.IO.Path.GetDirectoryName(exePath);
                                }
                                else if (Directory.Exists(exePath))
                                {
                                    logicielPath = exePath;
                                }
                                else
                                {
                                    // A path that exists as neither is kept anyway; the
                                    // Directory.Exists check below then drops it.
                                    if (exePath.EndsWith("\\"))
                                        logicielPath = exePath;
                                    else
                                        logicielPath = exePath; // On tente quand même
                                }
                            }
                        }
                    }
                }



                if (!string.IsNullOrEmpty(logicielPath) && Directory.Exists(logicielPath))
                {
                    SuggestedDatabaseNames.Clear();
                    var folders = Directory.GetDirectories(logicielPath);
                    foreach (var folder in folders)
                    {
                        string steDatPath = System.IO.Path.Combine(folder, "ste.dat");
                        if (File.Exists(steDatPath))
                        {
                            try 
                            {
                                var lines = File.ReadAllLines(steDatPath);
                                foreach (var line in lines)
                                {
                                    // Only the first DatabaseName line of each file counts; the
                                    // loop breaks after it even when no name follows.
                                    if (line.Trim().StartsWith("DatabaseName", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Example: "DatabaseName: COMPTA" gives COMPTA; with more
                                        // colons, only the text between the first and second colon
                                        // is kept.
                                        var parts = line.Split(':');
                                        if (parts.Length > 1)
                                        {
                                            var dbName = parts[1].Trim();
                                            // Empty names and names already listed are skipped, so
                                            // each name appears once.
                                            if (!string.IsNullOrEmpty(dbName) && !SuggestedDatabaseNames.Contains(dbName))
                                            {
                                                SuggestedDatabaseNames.Add(dbName);
                                            }
                                        }
                                        break;
                                    }
                                }
                            } 
                            catch (Exception) 
                            {
                                // Ignore les erreurs de lecture (accès refusé, fichier verrouillé)
                            }
                        }
                    }
                }
            }
            catch (Exception) 
            {
                // Garde-fou global pour l'initialisation
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The password is copied only on save, because the password box is not data-bound.
            Database.Password = PasswordBox.Password;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
