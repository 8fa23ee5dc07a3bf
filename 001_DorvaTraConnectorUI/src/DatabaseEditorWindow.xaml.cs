/*
 * Edits one database connection entry in a modal window and copies the password back only on save.
 * The constructor fills an empty server name with the machine name plus a named-instance suffix.
 * It then builds a list of suggested database names from per-company "ste.dat" files under an
 * install folder, found through a registry value in the 32-bit view. Last, it binds the window to
 * itself, so the XAML sees the server name already filled in. Server, database and user are bound
 * directly to the object passed in; the password is moved into and out of the PasswordBox by hand.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using DorvaTra.Connector.Core.Models;
using Wpf.Ui.Controls; // Nécessaire pour FluentWindow

namespace DorvaTra.Connector.UI
{
    public partial class DatabaseEditorWindow : FluentWindow
    {
        /// <summary>
        /// The object handed in by the caller; every field edit lands on this same instance.
        /// </summary>
        public DatabaseConfig Database { get; set; }

        // Liste exposée à l'interface pour l'autocomplétion
        public ObservableCollection<string> SuggestedDatabaseNames { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Order matters here: Database must be set before the server default and the suggestions
        /// are computed, and DataContext is set after them so the first binding pass reads the
        /// filled-in values.
        /// </summary>
        public DatabaseEditorWindow(DatabaseConfig database)
        {
            InitializeComponent();
            Database = database;

            // --- SUGGESTION DE SERVEUR ---
            if (string.IsNullOrEmpty(Database.Server))
            {
                try
                {
                    // Récupère le nom de la machine
                    string nomMachine = Environment.MachineName;
                    // Example: on a machine named PC01 the server becomes "PC01\SAGEBAT". This
                    // only runs when Server is null or empty, so an existing value is never
                    // overwritten.
                    Database.Server = $@"{nomMachine}\SAGEBAT";
                }
                catch (Exception)
                {
                    // En cas d'échec, on garde une valeur générique
                    Database.Server = @"NOM_PC\SAGEBAT";
                }
            }
            // ---------------------------------------

            LoadDatabaseSuggestions();
            this.DataContext = this;

            // Copies the stored password into the box; SaveButton_Click reads it back from the
            // box, not from the binding.
            PasswordBox.Password = Database.Password;
        }

        /// <summary>
        /// Reads "CheminExe" from HKLM in the 32-bit view; that value may be an exe path (its
        /// folder is used) or a folder. Each direct subfolder holding "ste.dat" adds at most one
        /// name: the text after the first colon on the first line that starts with "DatabaseName".
        /// For example, "DatabaseName: ENTREPRISE" adds "ENTREPRISE". Empty and duplicate names are
        /// skipped. A file that can't be read is skipped, and any other failure leaves the list as
        /// it was.
        /// </summary>
        private void LoadDatabaseSuggestions()
        {
            try
            {
                string cheminExe = null;
                // Chemin de la clé Registre
                string regPath = @"SOFTWARE\Sage\BTGCNCT";

                // Lecture du chemin d'installation
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(regPath))
                {
                    if (key != null)
                    {
                        string valeurRegistre = key.GetValue("CheminExe") as string;
                        if (!string.IsNullOrEmpty(valeurRegistre))
                        {
                            if (File.Exists(valeurRegistre)) cheminExe = Path.GetDirectoryName(valeurRegistre);
                            else if (Directory.Exists(valeurRegistre)) cheminExe = valeurRegistre;
                            else cheminExe = valeurRegistre;
                        }
                    }
                }

                // A registry value that is neither an existing file nor an existing folder is kept
                // above but stops here, so the list stays untouched.
                if (!string.IsNullOrEmpty(cheminExe) && Directory.Exists(cheminExe))
                {
                    SuggestedDatabaseNames.Clear();

                    // ON RÉCUPÈRE D'ABORD LA LISTE DES SOUS-DOSSIERS
                    string[] sousDossiers = Directory.GetDirectories(cheminExe);

                    foreach (string dossier in sousDossiers)
                    {
                        string cheminFichierTrouve = Path.Combine(dossier, "ste.dat");

                        if (File.Exists(cheminFichierTrouve))
                        {
                            try
                            {
                                // Lecture du fichier ste.dat
                                string[] lines = File.ReadAllLines(cheminFichierTrouve);
                                foreach (string line in lines)
                                {
                                    if (line.Trim().StartsWith("DatabaseName", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string[] parts = line.Split(':');
                                        if (parts.Length > 1)
                                        {
                                            string dbName = parts[1].Trim();
                                            // On ajoute la base si elle n'est pas déjà dans la liste
                                            if (!string.IsNullOrEmpty(dbName) && !SuggestedDatabaseNames.Contains(dbName))
                                            {
                                                SuggestedDatabaseNames.Add(dbName);
                                            }
                                        }
                                        // Only the first DatabaseName line counts, even when its
                                        // value is empty or has no colon.
                                        break;
                                    }
                                }
                            }
                            catch (Exception) { /* Ignorer si le fichier est verrouillé */ }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On ignore silencieusement si la lecture du registre échoue
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns the value to
            // the caller.
            Database.Password = PasswordBox.Password;
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
