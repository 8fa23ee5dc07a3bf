using System;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Compte-rendu d'un passage d'export, renvoyé vers l'interface pour informer l'utilisateur.
/// </summary>
public sealed class DevisExportReport
{
    public int Deposes { get; set; }
    public int Integres { get; set; }
    public int Retires { get; set; }
    public int Erreurs { get; set; }

    /// <summary>
    /// True as soon as any of the four counters is non-zero, so an all-zero pass can be left
    /// unreported.
    /// </summary>
    public bool HasActivity => Deposes + Integres + Retires + Erreurs > 0;

    /// <summary>
    /// Summary in French with all four counters, e.g. "2 déposé(s), 0 intégré(s), 1 retiré(s), 0 en
    /// erreur".
    /// </summary>
    public override string ToString() => $"{Deposes} déposé(s), {Integres} intégré(s), {Retires} retiré(s), {Erreurs} en erreur";
}

/// <summary>
/// Échec d'une commande de pilotage de l'export, déjà formulé
/// pour être montré tel quel dans l'interface.
/// </summary>
public sealed class DevisExportException(string message) : Exception(message);
