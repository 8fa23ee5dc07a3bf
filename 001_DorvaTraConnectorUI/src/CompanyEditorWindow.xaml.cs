/*
 * A dialog that edits one CompanyConfig in place: DataContext is the window itself, so bindings
 * write straight into the object the caller passed in. The caller supplies the API URL, the two
 * services, the session token and the cloud database list. When any of these is missing, testing
 * or linking shows a message and stops. Local database names are suggested from files found
 * through a registry path. Linking calls ApiService.MapDatabaseAsync, writes the returned token,
 * id and label into the company and sets MappingChanged. Save and Cancel only set DialogResult and
 * leave persisting to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using DorvaTra.Connector.Core.Services;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace DorvaTra.Connector.UI;

public partial class CompanyEditorWindow : FluentWindow
{
    public CompanyConfig Company { get; set; }
    /// <summary>
    /// Becomes true only after the API accepts a mapping, and stays true even if the dialog is then
    /// cancelled.
    /// </summary>
    public bool MappingChanged { get; private set; }
    private readonly string _apiUrl;
    private readonly ApiService? _apiService;
    private readonly SystemInfoService? _systemInfoService;
    /// <summary>
    /// An empty string means no manager session; both the hint and MapDatabase_Click treat it as
    /// not logged in.
    /// </summary>
    private readonly string _sessionToken;
    /// <summary>
    /// Filled once from the constructor by LoadDatabaseSuggestions, without duplicates; the
    /// editable combo still accepts any typed name.
    /// </summary>
    public ObservableCollection<string> SuggestedDatabaseNames { get; set; } = new();
    /// <summary>Bases cloud rattachées à la licence (chargées au login).</summary>
    public ObservableCollection<RemoteDatabase> RemoteDatabases { get; set; } = new();

    /// <summary>Synthèse affichée sous le sélecteur de bases cloud.</summary>
    public string RemoteDatabasesHint { get; private set; } = string.Empty;

    /// <summary>
    /// Everything but the company has a default, so the window can be opened with a company alone;
    /// the test and link buttons then stop at their first check.
    /// </summary>
    public CompanyEditorWindow(
        CompanyConfig company,
        string apiUrl = "",
        ApiService? apiService = null,
        SystemInfoService? systemInfoService = null,
        string sessionToken = "",
        List<RemoteDatabase>? remoteDatabases = null)
    {
        InitializeComponent();
        Company = company;
        _apiUrl = apiUrl;
        _apiService = apiService;
        _systemInfoService = systemInfoService;
        _sessionToken = sessionToken;
        if (remoteDatabases != null)
        {
            foreach (var db in remoteDatabases)
                RemoteDatabases.Add(db);
        }

        // Computed once here, before DataContext is assigned, so the first binding read sees the
        // text built from the token and list as passed in.
        RemoteDatabasesHint = BuildRemoteDatabasesHint();
        LoadDatabaseSuggestions();
        DataContext = this;
        // The password box is not data-bound, so the stored password is copied in here and copied
        // back by ApiPasswordBox_PasswordChanged.
        ApiPasswordBox.Password = Company.ApiPassword;
        // Runs after InitializeComponent because it sets properties on named controls.
        UpdateButtonState();
    }

    private string BuildRemoteDatabasesHint()
    {
        // The token is checked first, so without a session this message shows even when a database
        // list was passed in.
        if (string.IsNullOrEmpty(_sessionToken))
            return "Connectez-vous avec votre compte gestionnaire pour charger les bases cloud.";
        if (RemoteDatabases.Count == 0)
            return "Aucune base cloud n'est rattachée à cette licence.";

        return RemoteDatabaseSummary.Describe(RemoteDatabases);
    }

    private void UpdateButtonState()
    {
        // A mapped company disables both the button and the cloud combo. The label comes from the
        // loaded list entry with the selected id, else from a non-blank RemoteDatabaseName, else a
        // generic line; for example, with id 7 absent from the list and RemoteDatabaseName "Prod",
        // the text names "Prod".
        if (Company.IsMapped)
        {
            BtnMapDatabase.Content = "Machine verrouillée sur cette base";
            BtnMapDatabase.Appearance = ControlAppearance.Danger;
            BtnMapDatabase.IsEnabled = false;
            CmbRemoteDatabases.IsEnabled = false;
            var label = RemoteDatabases
                .FirstOrDefault(d => d.Id == Company.SelectedRemoteDatabaseId)?.Label
                ?? (string.IsNullOrWhiteSpace(Company.RemoteDatabaseName) ? null : Company.RemoteDatabaseName);
            TxtMappingStatus.Text = label != null
                ? $"Associée à la base cloud « {label} ». Contactez le support pour changer d'association."
                : "Association active. Contactez le support pour changer d'association.";
        }
        else
        {
            BtnMapDatabase.Content = "Associer et Verrouiller";
            BtnMapDatabase.Appearance = ControlAppearance.Success;
            BtnMapDatabase.IsEnabled = true;
            CmbRemoteDatabases.IsEnabled = true;
            TxtMappingStatus.Text = "L'association est définitive : elle lie cette machine à la base cloud choisie.";
        }
    }

    /// <summary>
    /// The registry value may hold a file path, whose directory is used, or a directory path; any
    /// other value leaves no path and no suggestions.
    /// </summary>
    private void LoadDatabaseSuggestions()
    {
        try
        {
            string? sharedPath = null;
            // The 32-bit registry view makes a 64-bit process read the same WOW6432Node location
            // that 32-bit programs use.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var commonKey = baseKey.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
            {
                if (commonKey != null)
                {
                    var rawPath = commonKey.GetValue("CheminExe") as string;
                    if (!string.IsNullOrEmpty(rawPath))
                        sharedPath = File.Exists(rawPath)
                            ? Path.GetDirectoryName(rawPath)
                            : Directory.Exists(rawPath) ? rawPath : null;
                }
            }
            if (!string.IsNullOrEmpty(sharedPath) && Directory.Exists(sharedPath))
            {
                // Only the direct subdirectories are scanned, each for its own ste.dat, and the
                // names are kept in order of discovery with a case-sensitive duplicate check.
                foreach (var companyDir in Directory.GetDirectories(sharedPath))
                {
                    var steDat = Path.Combine(companyDir, "ste.dat");
                    if (!File.Exists(steDat)) continue;
                    // A file that cannot be read is skipped and the scan goes on; the outer catch
                    // likewise keeps whatever was gathered when the registry or directory listing
                    // fails.
                    try
                    {
                        foreach (var line in File.ReadAllLines(steDat))
                        {
                            var name = ExtractDatabaseName(line);
                            if (name != null && !SuggestedDatabaseNames.Contains(name))
                                SuggestedDatabaseNames.Add(name);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Handles two line shapes: "DatabaseName : ABC" gives the text after the first colon, "ABC",
    /// and a line containing "Fichier", such as "Fichier=ABC", gives the part after the first '='.
    /// A DatabaseName line without a colon returns null without trying the Fichier rule, and a
    /// blank value returns null.
    /// </summary>
    private static string? ExtractDatabaseName(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith("DatabaseName", StringComparison.OrdinalIgnoreCase))
        {
            var colonIndex = trimmed.IndexOf(':');
            if (colonIndex >= 0) { var value = trimmed[(colonIndex + 1)..].Trim(); return value.Length > 0 ? value : null; }
            return null;
        }
        if (trimmed.Contains("Fichier", StringComparison.OrdinalIgnoreCase))
        {
            var parts = trimmed.Split('=');
            if (parts.Length > 1) { var value = parts[1].Trim(); return value.Length > 0 ? value : null; }
        }
        return null;
    }

    private void ApiPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        Company.ApiPassword = ApiPasswordBox.Password;
    }


    /// <summary>
    /// The checks run in the order URL, user, database name; an empty password is still sent to the
    /// server.
    /// </summary>
    private async void TestApiConnection_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_apiUrl))
        {
            MessageBox.Show("L'URL de l'API n'est configurée dans les réglages communs.", "URL manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(Company.ApiUser))
        {
            MessageBox.Show("Veuillez remplir l'utilisateur API avant de tester.", "Champ manquant", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(Company.DatabaseName))
        {
            MessageBox.Show("Veuillez renseigner le nom de la base de données avant de tester.", "Champ manquant", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The button stays disabled during the request and is re-enabled in finally on every
        // outcome, so tests cannot overlap.
        BtnTestApi.IsEnabled = false;

        try
        {
            using var client = new HttpClient();
            // Trailing slashes are trimmed first, so a base ending in '/' does not produce a
            // double slash before connect/token.
            var url = _apiUrl.TrimEnd('/') + "/connect/token";

            // PostAsJsonAsync uses the web serializer defaults, so these properties are sent with
            // camelCase names such as userName.
            var requestData = new
            {
                UserName = Company.ApiUser,
                UserSecret = Company.ApiPassword,
                Database = Company.DatabaseName,
                Scope = "offline_access"
            };

            var response = await client.PostAsJsonAsync(url, requestData);

            // Any 2xx status counts as success here.
            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Connexion réussie ! (Code 200 OK)\nL'API a validé vos identifiants.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                MessageBox.Show("Échec de l'authentification (401).\nVérifiez votre nom d'utilisateur et mot de passe.", "Erreur d'autorisation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Other statuses show the raw response body so the server's own error text reaches
                // the operator.
                var content = await response.Content.ReadAsStringAsync();
                MessageBox.Show($"Erreur lors de la connexion.\nCode : {response.StatusCode}\nDétails : {content}", "Erreur API", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Covers connection failures, timeouts and malformed URLs, which throw instead of
            // returning a status.
            MessageBox.Show($"Impossible de contacter le serveur :\n{ex.Message}", "Erreur Réseau", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnTestApi.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks run in order: services, session token, an id above zero, the entry not locked
    /// elsewhere, a local name, then a Yes confirmation; any miss shows a message and returns
    /// before the API is called.
    /// </summary>
    private async void MapDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (_apiService == null || _systemInfoService == null)
        {
            MessageBox.Show("Le service API n'est pas disponible. Veuillez vous reconnecter.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (string.IsNullOrEmpty(_sessionToken))
        {
            MessageBox.Show("Vous devez être connecté avec votre compte gestionnaire pour associer une base.", "Session requise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Company.SelectedRemoteDatabaseId <= 0)
        {
            MessageBox.Show("Veuillez sélectionner une base distante (cloud) valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Null when the id is not in the loaded list; the locked-elsewhere check is then skipped
        // and the confirmation shows the numeric id.
        var selected = RemoteDatabases.FirstOrDefault(d => d.Id == Company.SelectedRemoteDatabaseId);
        if (selected is { IsLockedElsewhere: true })
        {
            MessageBox.Show(
                $"La base « {selected.Label} » est déjà verrouillée sur une autre machine" +
                $"{(string.IsNullOrWhiteSpace(selected.MachineName) ? "" : $" ({selected.MachineName})")}.\n\n" +
                "Choisissez une base marquée « Disponible ».",
                "Base indisponible", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(Company.DatabaseName))
        {
            MessageBox.Show("Veuillez saisir ou sélectionner le nom de la base locale (Sage).", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Associer la base locale « {Company.DatabaseName} » à la base cloud « {selected?.Label ?? Company.SelectedRemoteDatabaseId.ToString()} » ?\n\n" +
            "Cette machine sera verrouillée sur cette base cloud.",
            "Confirmer l'association",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // Disabled during the call; the finally block re-enables it only if the company is still
        // unmapped.
        BtnMapDatabase.IsEnabled = false;

        try
        {
            var (success, mappingResponse, errorMessage) = await _apiService.MapDatabaseAsync(
                _sessionToken,
                Company.SelectedRemoteDatabaseId,
                Company.DatabaseName);

            if (success && mappingResponse != null)
            {
                // The API response replaces the local choice, so the stored id and label are the
                // ones the server returned.
                Company.SyncToken = mappingResponse.SyncToken;
                Company.SelectedRemoteDatabaseId = mappingResponse.BaseId;
                Company.RemoteDatabaseName = mappingResponse.Label;
                MappingChanged = true;

                // Marks the list entry locked by this machine so the list matches the new state
                // without a reload.
                if (selected != null)
                {
                    selected.IsLocked = true;
                    selected.IsLockedByThisMachine = true;
                }

                UpdateButtonState();
                MessageBox.Show(
                    "Association réussie ! Cette machine est maintenant verrouillée sur la base distante sélectionnée.",
                    "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Échec de l'association : {errorMessage}", "Erreur de Mapping", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur inattendue : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Also runs after failures and exceptions, returning the button and combo to the state
            // that IsMapped reports.
            UpdateButtonState();
        }
    }

    private void SyncElementImages_Checked(object sender, RoutedEventArgs e)
    {
        // Activer les photos après l'association ne suffit plus : le déclenchement est
        // basé sur la date de modification de l'image, donc les articles du catalogue
        // existant ne remonteraient jamais. On informe l'utilisateur et on lui propose
        // la forcée — sans la lancer, le choix peut attendre qu'il soit connecté.
        if (!IsLoaded)
        {
            // When the saved value is true, the binding sets IsChecked while the window is being
            // built and raises Checked; returning before Loaded shows the message only when the
            // operator ticks the box.
            return;
        }

        // Only informs; no synchronization is started from here.
        MessageBox.Show(
            "Les photos des articles seront désormais remontées vers DorvaTra.\n\n" +
            "Pour envoyer celles du catalogue EXISTANT, lancez une synchronisation forcée sur la " +
            "table « ElementDef » depuis l'onglet Synchronisation forcée.\n\n" +
            "Sans cette première passe, seuls les articles modifiés par la suite verront leur image remonter.\n\n" +
            "Les images sont converties en WebP avant envoi et comptent dans le quota de stockage de votre licence.",
            "Synchronisation forcée recommandée",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Only the local database name is required; every other edit is already in Company through the
    /// bindings, and setting DialogResult closes the modal window.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Company.DatabaseName))
        {
            MessageBox.Show("Le nom de la base de données est obligatoire.", "Champ manquant", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Edits already written into Company by the bindings, the password and any completed
        // mapping are not reverted here.
        DialogResult = false;
    }
}
