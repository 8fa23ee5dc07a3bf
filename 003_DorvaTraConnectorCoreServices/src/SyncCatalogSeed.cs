/*
 * Builds a default sync catalogue marked unavailable, at version 0 and changed. It lists 105
 * source tables with change tracking on and consecutive sync orders 1 to 105, plus 12 named groups
 * of those tables. Build creates new table and group lists on every call, so a caller may modify
 * the result without affecting later calls. Groups refer to tables only by name, so renaming a
 * table means changing it in both lists.
 */
using System;
using System.Collections.Generic;
using DorvaTra.Connector.Core.Models.Api;

namespace DorvaTra.Connector.Core.Services
{
    /// <summary>
    /// Tables run from the client tables, through each document family with its lines and
    /// sub-tables, then site, intervention and contract tables, then reference data, with the
    /// element tables last at 93 to 105. Every table gets ChangeTracking and TrackColumnsUpdated.
    /// No entry passes skipAutoIncrement, so every SkipAutoIncrement is false.
    /// </summary>
    public static class SyncCatalogSeed
    {
        /// <summary>
        /// Equals both the number of tables in SeedTables and the SyncOrder given to the last one,
        /// ElementTxtStdLig; adding a table after it means raising this value as well.
        /// </summary>
        public const int TableCount = 105;

        /// <summary>
        /// Group membership does not follow sync order. The factures group also holds
        /// FinancEcheancier (29) and FinancRgl (30), and environnement holds TacheDef (40) among
        /// reference tables numbered 54 to 92. The order in which tables sync comes from their
        /// SyncOrder, not from their position in a group.
        /// </summary>
        public static SyncCatalog Build() =>
            new SyncCatalog
            {
                Available = false,
                Version = 0,
                Changed = true,
                Tables = SeedTables(),
                Groups = SeedGroups()
            };

        // ---- Builders ----------------------------------------------------

        static SyncCatalogTable Table(string name, int order, bool skipAutoIncrement = false) =>
            new SyncCatalogTable
            {
                Name = name,
                SyncOrder = order,
                ChangeTracking = true,
                TrackColumnsUpdated = true,
                SkipAutoIncrement = skipAutoIncrement
            };

        /// <summary>
        /// Copies the params array into a new list. Eleven groups have the kind module and one,
        /// environnement, has the kind environment. Every seeded table belongs to at least one
        /// group. SuiviMO and SuiviHeureSup belong to both chantiers and interventions, so either
        /// group selects them.
        /// </summary>
        static SyncCatalogGroup Group(string key, string label, string kind, params string[] tables) =>
            new SyncCatalogGroup
            {
                Key = key,
                Label = label,
                Kind = kind,
                Tables = new List<string>(tables)
            };

        // ---- Tables ------------------------------------------------------

        static List<SyncCatalogTable> SeedTables() => new List<SyncCatalogTable>
        {
            Table("ClientDef", 1),
            Table("ClientAdr", 2),
            Table("Commande", 3),
            Table("CommandeLigne", 4),
            Table("CommandeComplement", 5),
            Table("CommandePoste", 6),
            Table("CommandeFrais", 7),
            Table("CommandeFraisLigne", 8),
            Table("BonLivraison", 9),
            Table("BonLivraisonLigne", 10),
            Table("BonLivraisonComplement", 11),
            Table("BonLivraisonPoste", 12),
            Table("BonLivraisonFrais", 13),
            Table("BonLivraisonFraisLigne", 14),
            Table("Devis", 15),
            Table("DevisLigne", 16),
            Table("DevisComplement", 17),
            Table("DevisPoste", 18),
            Table("DevisFrais", 19),
            Table("DevisFraisLigne", 20),
            Table("Facture", 21),
            Table("FactureLigne", 22),
            Table("FacturePoste", 23),
            Table("FactureFrais", 24),
            Table("FactureFraisLigne", 25),
            Table("FactureComplement", 26),
            Table("Acompte", 27),
            Table("AcompteDocAsso", 28),
            Table("FinancEcheancier", 29),
            Table("FinancRgl", 30),
            Table("ChantierDef", 31),
            Table("ChantierFrais", 32),
            Table("ChantierVar", 33),
            Table("SuiviConso", 34),
            Table("SuiviHeureSup", 35),
            Table("SuiviLibelle", 36),
            Table("SuiviHisto", 37),
            Table("SuiviPrev", 38),
            Table("SuiviMO", 39),
            Table("TacheDef", 40),
            Table("Interv", 41),
            Table("IntervLigne", 42),
            Table("PlanningSAV", 43),
            Table("Contrat", 44),
            Table("ContratGar", 45),
            Table("ContratGarLigne", 46),
            Table("ContratInterv", 47),
            Table("ContratIntervLigne", 48),
            Table("ContratPR", 49),
            Table("ContratType", 50),
            Table("ContratTypeInterv", 51),
            Table("ContratTypeIntervLigne", 52),
            Table("ContratTypePR", 53),
            Table("Civilite", 54),
            Table("CodeTaxe", 55),
            Table("Configtaxe", 56),
            Table("CorresPaye", 57),
            Table("DecUnit", 58),
            Table("DefPostes", 59),
            Table("DefSte", 60),
            Table("DefSteCompta", 61),
            Table("DeviseE", 62),
            Table("EtatInt", 63),
            Table("Fabricant", 64),
            Table("FamilleArticle", 65),
            Table("FamilleOuvrage", 66),
            Table("FinancModeReg", 67),
            Table("FinancModeRegLig", 68),
            Table("Fournisseur", 69),
            Table("Groupe", 70),
            Table("HeureSup", 71),
            Table("JFeriesHebdo", 72),
            Table("Monnaies", 73),
            Table("ModesReg", 74),
            Table("Pays", 75),
            Table("PriorInt", 76),
            Table("Representant", 77),
            Table("Salarie", 78),
            Table("SecteurGeo", 79),
            Table("SousTraitant", 80),
            Table("SysVues", 81),
            Table("SysProperties", 82),
            Table("SysFiltres", 83),
            Table("SysFiltresListe", 84),
            Table("RubPayeChant", 85),
            Table("RubPayeSal", 86),
            Table("RubriquePaye", 87),
            Table("Tva", 88),
            Table("DernierCode", 89),
            Table("FinancRepart", 90),
            Table("SysVersions", 91),
            Table("Param", 92),
            // Eléments
            Table("ElementDef", 93),
            Table("ElementCompo", 94),
            Table("ElementEntretien", 95),
            Table("ElementFrais", 96),
            Table("ElementMat", 97),
            Table("ElementMvtStock", 98),
            Table("ElementPrixAchat", 99),
            Table("ElementRemp", 100),
            Table("ElementStock", 101),
            Table("ElementSuppr", 102),
            Table("ElementTxtStd", 103),
            Table("ElementTxtStdCrit", 104),
            Table("ElementTxtStdLig", TableCount)
        };


        // ---- Groupes -----------------------------------------------------

        static List<SyncCatalogGroup> SeedGroups() => new List<SyncCatalogGroup>
        {
            // --- Groupes de Modules ---
            Group("clients", "Clients", "module",
                "ClientDef", "ClientAdr"),
            Group("elements", "Eléments", "module",
                 "ElementDef", "ElementCompo", "ElementEntretien", "ElementFrais",
                 "ElementMat", "ElementMvtStock", "ElementPrixAchat", "ElementRemp",
                 "ElementStock", "ElementSuppr", "ElementTxtStd", "ElementTxtStdCrit",
                 "ElementTxtStdLig"), 

            Group("commandes", "Commandes", "module",
                "Commande", "CommandeLigne", "CommandeComplement", "CommandePoste",
                "CommandeFrais", "CommandeFraisLigne"),
            Group("bons_livraison", "Bons de Livraison", "module",
                "BonLivraison", "BonLivraisonLigne", "BonLivraisonComplement",
                "BonLivraisonPoste", "BonLivraisonFrais", "BonLivraisonFraisLigne"),
            Group("devis", "Devis", "module",
                "Devis", "DevisLigne", "DevisComplement", "DevisPoste",
                "DevisFrais", "DevisFraisLigne"),
            Group("factures", "Factures", "module",
                "Facture", "FactureLigne", "FacturePoste", "FactureFrais",
                "FactureFraisLigne", "FactureComplement", "FinancRgl", "FinancEcheancier"),
            Group("chantiers", "Chantiers", "module",
                "ChantierDef", "ChantierVar", "ChantierFrais", "SuiviMO", "SuiviConso",
                "SuiviHeureSup", "SuiviLibelle", "SuiviHisto", "SuiviPrev"),
            Group("contrats", "Contrats", "module",
                "Contrat", "ContratGar", "ContratGarLigne", "ContratInterv",
                "ContratIntervLigne", "ContratPR"),
            Group("contrats_type", "Contrats Type", "module",
                "ContratType", "ContratTypeInterv", "ContratTypeIntervLigne",
                "ContratTypePR"),
            Group("interventions", "Interventions", "module",
                "Interv", "IntervLigne", "PlanningSAV", "SuiviMO", "SuiviHeureSup"),
            Group("acomptes", "Acomptes", "module",
                "Acompte", "AcompteDocAsso"),

            // --- Groupe Environnement ---
            Group("environnement", "Environnement", "environment",
                "Civilite", "CodeTaxe", "Configtaxe", "CorresPaye", "DecUnit",
                "DefPostes", "DefSte", "DefSteCompta", "DeviseE", "EtatInt",
                "Fabricant", "FamilleArticle", "FamilleOuvrage", "FinancModeReg",
                "FinancModeRegLig", "FinancRepart", "Fournisseur", "Groupe",
                "HeureSup", "JFeriesHebdo", "Monnaies", "ModesReg", "Pays",
                "PriorInt", "Representant", "Salarie", "SecteurGeo", "SousTraitant",
                "SysVues", "SysProperties", "SysFiltres", "SysFiltresListe",
                "RubPayeChant", "RubPayeSal", "RubriquePaye", "Tva", "DernierCode",
                "SysVersions", "TacheDef", "Param")
        };
    }
}
