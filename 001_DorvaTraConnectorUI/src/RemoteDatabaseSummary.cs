using System.Collections.Generic;
using System.Linq;
using DorvaTra.Connector.Core.Models.Api;

namespace DorvaTra.Connector.UI;

/// <summary>
/// Court texte affiché sous la liste des bases cloud : combien sont disponibles pour ce poste, et
/// lesquelles.
/// </summary>
public static class RemoteDatabaseSummary
{
    public static string Describe(IEnumerable<RemoteDatabase> databases)
    {
        var available = databases.Where(d => d.IsSelectable).Select(d => d.Label).ToList();
        return available.Count switch
        {
            0 => "Aucune base cloud disponible pour ce poste.",
            1 => "1 base cloud disponible : " + available[0] + ".",
            _ => $"{available.Count} bases cloud disponibles : {string.Join(", ", available)}."
        };
    }
}
