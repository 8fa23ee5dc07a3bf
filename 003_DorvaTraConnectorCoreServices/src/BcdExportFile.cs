/*
 * Reads and writes Batigest sales-document export files: Latin-1 XML whose EXPDOCVTE root holds a
 * DOCUMENTS list of DOCUMENT elements. Lire first has Valider check that the whole file is
 * well-formed XML with that root. Decouper then cuts the decoded text into one Document per
 * DOCUMENT element, keeping each element's raw text along with its CODEDOC and TYPEDOC attribute
 * values. Ecrire goes the other way: it pastes each Contenu verbatim between a fixed prologue and
 * closing and runs the same check on the result, so text read by Lire can be written back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorvaTra.Connector.Core.Batigest
{
    public static class BcdExportFile
    {
        /// <summary>
        /// Contenu is the exact source text of the element, from "&lt;DOCUMENT" through
        /// "&lt;/DOCUMENT&gt;".
        /// </summary>
        public sealed record Document(string Code, string TypeDoc, string Contenu);

        public static readonly Encoding Encodage = Encoding.Latin1;

        private const string Prologue = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>\r\n";
        private const string Ouverture = "<EXPDOCVTE><SOURCE VERSION=\"2\" APPLICATION=\"BTGEVO\"/><DOCUMENTS>";
        private const string Fermeture = "</DOCUMENTS></EXPDOCVTE>\r\n";

        private const string BaliseOuvrante = "<DOCUMENT";
        private const string BaliseFermante = "</DOCUMENT>";

        /// <summary>
        /// Group 1 captures the opening quote and \1 requires the same quote to close, so
        /// CODEDOC='a"b' yields a"b; the \b keeps a name such as XCODEDOC from matching.
        /// </summary>
        private static readonly Regex AttributCode = new("\\bCODEDOC\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.CultureInvariant);
        private static readonly Regex AttributType = new("\\bTYPEDOC\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.CultureInvariant);

        public static List<Document> Lire(byte[] octets)
        {
            var texte = Encodage.GetString(octets);
            // Empty or whitespace-only input returns an empty list without validation, so
            // DocumentUnique reports zero documents rather than an XML error.
            if (string.IsNullOrWhiteSpace(texte))
            {
                return new List<Document>();
            }

            Valider(octets);

            return Decouper(texte);
        }

        public static Document DocumentUnique(byte[] octets)
        {
            var documents = Lire(octets);
            if (documents.Count != 1)
            {
                throw new BcdFormatException($"le fichier du devis contient {documents.Count} document(s) au lieu d'un.");
            }
            return documents[0];
        }

        public static byte[] Ecrire(IEnumerable<Document> documents)
        {
            var bilan = new StringBuilder(Prologue).Append(Ouverture);
            foreach (var document in documents)
            {
                bilan.Append(document.Contenu);
            }
            bilan.Append(Fermeture);

            var octets = Encodage.GetBytes(bilan.ToString());
            // The assembled bytes are parsed again, so a Contenu that is not well-formed XML
            // throws here before any bytes are returned.
            Valider(octets);
            return octets;
        }

        private static List<Document> Decouper(string texte)
        {
            var documents = new List<Document>();
            var position = 0;

            while (true)
            {
                var debut = ChercherOuverture(texte, position);
                if (debut < 0)
                {
                    return documents;
                }

                // The end is the first closing tag after the start, found by ordinal search; an
                // opening tag with no closing tag after it rejects the file.
                var fin = texte.IndexOf(BaliseFermante, debut, StringComparison.Ordinal);
                if (fin < 0)
                {
                    throw new BcdFormatException("un document n'est pas refermé.");
                }
                fin += BaliseFermante.Length;

                var contenu = texte.Substring(debut, fin - debut);
                // The header runs only to the first '>', so the attribute lookups see the opening
                // tag alone and not attributes of nested elements.
                var entete = contenu.Substring(0, contenu.IndexOf('>') + 1);

                documents.Add(new Document(
                    Code: Attribut(AttributCode, entete),
                    TypeDoc: Attribut(AttributType, entete),
                    Contenu: contenu));

                position = fin;
            }
        }

        private static int ChercherOuverture(string texte, int depuis)
        {
            var position = depuis;
            // A match counts only when followed by '>' or whitespace, which skips "<DOCUMENTS"; a
            // match at the very end of the text stops the search.
            while ((position = texte.IndexOf(BaliseOuvrante, position, StringComparison.Ordinal)) >= 0)
            {
                var apres = position + BaliseOuvrante.Length;
                if (apres >= texte.Length)
                {
                    return -1;
                }
                if (texte[apres] == '>' || char.IsWhiteSpace(texte[apres]))
                {
                    return position;
                }
                position = apres;
            }
            return -1;
        }

        private static string Attribut(Regex motif, string entete)
        {
            var trouve = motif.Match(entete);
            // Entities are decoded with "&amp;" last so "&amp;lt;" gives "&lt;" and not "<"; a
            // missing attribute gives an empty string.
            return trouve.Success ? trouve.Groups[2].Value.Replace("&quot;", "\"")
                                                          .Replace("&apos;", "'")
                                                          .Replace("&lt;", "<")
                                                          .Replace("&gt;", ">")
                                                          .Replace("&amp;", "&") : string.Empty;
        }

        private static void Valider(byte[] octets)
        {
            // DTDs make the reader throw, and with no resolver no external resource is loaded.
            var reglages = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            try
            {
                using var lecteur = XmlReader.Create(new System.IO.MemoryStream(octets, false), reglages);
                lecteur.MoveToContent();

                // A wrong root throws BcdFormatException directly; it is not an XmlException, so
                // the catch below does not wrap it again.
                if (lecteur.NodeType != XmlNodeType.Element || lecteur.Name != "EXPDOCVTE")
                {
                    throw new BcdFormatException("racine « " + lecteur.Name + " » au lieu de « EXPDOCVTE ».");
                }

                // Reading every node makes the parser check the whole file, not only the root
                // element.
                while (lecteur.Read())
                {
                }
            }
            catch (XmlException erreur)
            {
                // Parser errors surface as BcdFormatException, with the XmlException kept as the
                // inner exception.
                throw new BcdFormatException("XML invalide (" + erreur.Message + ")", erreur);
            }
        }
    }

    public sealed class BcdFormatException : Exception
    {
        public BcdFormatException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
