using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace VsSimulatorDiag.Resources;

public static class ResDiagnostic
{
    private static readonly ResourceManager Manager =
        new(typeof(ResDiagnostic).FullName!, typeof(ResDiagnostic).Assembly);

    public static string EnterRun => Get("EnterRun");
    public static string SwitchingMode => Get("SwitchingMode"); public static string RunConfirmed => Get("RunConfirmed");
    public static string SdkStartFailed => Get("SdkStartFailed"); public static string ModeCancelled => Get("ModeCancelled");
    public static string ModeTimeout => Get("ModeTimeout"); public static string ModeNotConfirmed => Get("ModeNotConfirmed");
    public static string StartArguments => Get("StartArguments");
    public static string AddTool => Get("AddTool");
    public static string RemoveTool => Get("RemoveTool");

    internal static string Get(string name, CultureInfo? culture = null) =>
        Manager.GetString(name, culture ?? UiLanguage.Current.Culture) ?? name;

    internal static string Format(string name, params object?[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(name), values);

    public static string AbsentesDeAOuB => Get("AbsentesDeAOuB");
    public static string ArretEnCours => Get("ArretEnCours");
    public static string Arreter => Get("Arreter");
    public static string AucunDossierSelectionne => Get("AucunDossierSelectionne");
    public static string AucunResultatCompletEffectueUnPassageEnMode => Get("AucunResultatCompletEffectueUnPassageEnMode");
    public static string AucunResultatDisponibleEnModeRun => Get("AucunResultatDisponibleEnModeRun");
    public static string AucuneImageSelectionnee => Get("AucuneImageSelectionnee");
    public static string ChaqueNumeroDoutilDoitEtreUniqueDansLe => Get("ChaqueNumeroDoutilDoitEtreUniqueDansLe");
    public static string ChargementDeLaPhoto => Get("ChargementDeLaPhoto");
    public static string Chiffres => Get("Chiffres");
    public static string ChoisirUnDossier => Get("ChoisirUnDossier");
    public static string ChoisisDabordLeDossierSource => Get("ChoisisDabordLeDossierSource");
    public static string ChoisisDabordUnDossierSource => Get("ChoisisDabordUnDossierSource");
    public static string ChoisisLeDossierDesPhotosDansPreparerLe => Get("ChoisisLeDossierDesPhotosDansPreparerLe");
    public static string ChoisisLeDossierSourceDesImagesAvantLe => Get("ChoisisLeDossierSourceDesImagesAvantLe");
    public static string ChoisisUnDossierDeDestinationExterieurAuLot => Get("ChoisisUnDossierDeDestinationExterieurAuLot");
    public static string ComparaisonB => Get("ComparaisonB");
    public static string Compteur => Get("Compteur");
    public static string ConnexionAVSCreator => Get("ConnexionAVSCreator");
    public static string CreationDuLotNumerote => Get("CreationDuLotNumerote");
    public static string CreerLeLotNumerote => Get("CreerLeLotNumerote");
    public static string CreerUneCopieNumeroteeEnConservantLesSous => Get("CreerUneCopieNumeroteeEnConservantLesSous");
    public static string Critere => Get("Critere");
    public static string DansLaVMActiveLeModeRunEt => Get("DansLaVMActiveLeModeRunEt");
    public static string Date => Get("Date");
    public static string DemarrerLeSuivi => Get("DemarrerLeSuivi");
    public static string Depart => Get("Depart");
    public static string DestinationDuLotNumerote => Get("DestinationDuLotNumerote");
    public static string DiagnosticVSCreator => Get("DiagnosticVSCreator");
    public static string Divergence => Get("Divergence");
    public static string DonneUnNomALessai => Get("DonneUnNomALessai");
    public static string Dossier => Get("Dossier");
    public static string DossierActuelDesImagesDeCetEssai => Get("DossierActuelDesImagesDeCetEssai");
    public static string DossierSourceDesImages => Get("DossierSourceDesImages");
    public static string EcartGlobal => Get("EcartGlobal");
    public static string EcartOutil => Get("EcartOutil");
    public static string EcartsDeScore => Get("EcartsDeScore");
    public static string EffacerLeTag => Get("EffacerLeTag");
    public static string EnregistrerLeProfil => Get("EnregistrerLeProfil");
    public static string Erreur => Get("Erreur");
    public static string Essai => Get("Essai");
    public static string EssaiA => Get("EssaiA");
    public static string EssaiB => Get("EssaiB");
    public static string EssaiIntrouvable => Get("EssaiIntrouvable");
    public static string Evaluees => Get("Evaluees");
    public static string ExporterLeRapportCSV => Get("ExporterLeRapportCSV");
    public static string FausseAcceptationReferenceNGCameraOKFauxRejet => Get("FausseAcceptationReferenceNGCameraOKFauxRejet");
    public static string FaussesAcceptations => Get("FaussesAcceptations");
    public static string FauxRejets => Get("FauxRejets");
    public static string Heure => Get("Heure");
    public static string Image => Get("Image");
    public static string ImportDuJournalEnLectureSeule => Get("ImportDuJournalEnLectureSeule");
    public static string ImporterUnJournalSQLiteDeLaVM => Get("ImporterUnJournalSQLiteDeLaVM");
    public static string IndexationDesImages => Get("IndexationDesImages");
    public static string IndiqueAuMoinsUneSortieDeVerdictOu => Get("IndiqueAuMoinsUneSortieDeVerdictOu");
    public static string IndiqueLeNumeroEtLeNomDuProgramme => Get("IndiqueLeNumeroEtLeNomDuProgramme");
    public static string IndiqueLesSortiesRelativesAToolNumeroOutput => Get("IndiqueLesSortiesRelativesAToolNumeroOutput");
    public static string IndiqueUnDepartPositifOuNulEtUne => Get("IndiqueUnDepartPositifOuNulEtUne");
    public static string IndiqueUnEcartDeScorePositifOuNul => Get("IndiqueUnEcartDeScorePositifOuNul");
    public static string InspecterEtTaguerLesImages => Get("InspecterEtTaguerLesImages");
    public static string Inspection => Get("Inspection");
    public static string JournalDesEssais => Get("JournalDesEssais");
    public static string JournalDesEssaisDeLaVM => Get("JournalDesEssaisDeLaVM");
    public static string LeDossierNeContientAucuneImagePriseEn => Get("LeDossierNeContientAucuneImagePriseEn");
    public static string LeNumeroDeChaqueOutilDoitEtreUn => Get("LeNumeroDeChaqueOutilDoitEtreUn");
    public static string LePrefixeDoitEtreUnNomDeFichier => Get("LePrefixeDoitEtreUnNomDeFichier");
    public static string LeReleveDesSortiesEstIncomplet => Get("LeReleveDesSortiesEstIncomplet");
    public static string LectureDuProgrammeDeVSCreator => Get("LectureDuProgrammeDeVSCreator");
    public static string LesSousDossiersConformeEtNonConformeDonnent => Get("LesSousDossiersConformeEtNonConformeDonnent");
    public static string LireLeProgramme => Get("LireLeProgramme");
    public static string LotCree => Get("LotCree");
    public static string LotPretPourUnNouvelEssai => Get("LotPretPourUnNouvelEssai");
    public static string LotSeul => Get("LotSeul");
    public static string N => Get("N");
    public static string NomDeLessai => Get("NomDeLessai");
    public static string NouvelEssai => Get("NouvelEssai");
    public static string OperationArretee => Get("OperationArretee");
    public static string Outil => Get("Outil");
    public static string OuvrirEnA => Get("OuvrirEnA");
    public static string OuvrirEnB => Get("OuvrirEnB");
    public static string PassagesNonIdentifiesDeLessaiB => Get("PassagesNonIdentifiesDeLessaiB");
    public static string Prefixe => Get("Prefixe");
    public static string PreparerLeLot => Get("PreparerLeLot");
    public static string ProfilEnregistre => Get("ProfilEnregistre");
    public static string Programme => Get("Programme");
    public static string ProgrammeActif => Get("ProgrammeActif");
    public static string ProgrammeChangeOuCompteurRemisAZeroDemarre => Get("ProgrammeChangeOuCompteurRemisAZeroDemarre");
    public static string ProgrammeEtSuivi => Get("ProgrammeEtSuivi");
    public static string ProgrammeOuCompteurIndisponibleVerifieLeModeRun => Get("ProgrammeOuCompteurIndisponibleVerifieLeModeRun");
    public static string ProgrammeVSCreatorNumeroEtNom => Get("ProgrammeVSCreatorNumeroEtNom");
    public static string RapportExporte => Get("RapportExporte");
    public static string RechercheDuDossierDeLessai => Get("RechercheDuDossierDeLessai");
    public static string Ref => Get("Ref");
    public static string ReferenceDeLaLigne => Get("ReferenceDeLaLigne");
    public static string RenommerLeLot => Get("RenommerLeLot");
    public static string ReprendreCeLot => Get("ReprendreCeLot");
    public static string RepriseDuLotAnnulee => Get("RepriseDuLotAnnulee");
    public static string Revision => Get("Revision");
    public static string Score => Get("Score");
    public static string ScoreA => Get("ScoreA");
    public static string ScoreB => Get("ScoreB");
    public static string ScoreMin => Get("ScoreMin");
    public static string SortieScore => Get("SortieScore");
    public static string SortieVerdict => Get("SortieVerdict");
    public static string SortiesDesOutilsDuProgramme => Get("SortiesDesOutilsDuProgramme");
    public static string SuiviActifEnAttenteDuProchainPassage => Get("SuiviActifEnAttenteDuProchainPassage");
    public static string SuiviArrete => Get("SuiviArrete");
    public static string SimulatorIpLabel => Get("SimulatorIpLabel");
    public static string InvalidSimulatorIp => Get("InvalidSimulatorIp");
    public static string Synthese => Get("Synthese");
    public static string Tag => Get("Tag");
    public static string Texte0 => Get("Texte0");
    public static string TousLesResultats => Get("TousLesResultats");
    public static string ToutesLesDivergences => Get("ToutesLesDivergences");
    public static string ToutesLesImages => Get("ToutesLesImages");
    public static string UnLotDeCeNomExisteDejaDans => Get("UnLotDeCeNomExisteDejaDans");
    public static string Verdict => Get("Verdict");
    public static string VoirLesImagesEnDivergencePourLaLigne => Get("VoirLesImagesEnDivergencePourLaLigne");
}

sealed class UiLanguage : INotifyPropertyChanged
{
    internal static UiLanguage Current { get; } = new();
    internal CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("fr");
    public string this[string key] => ResDiagnostic.Get(key);
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Toggle()
    {
        Culture = CultureInfo.GetCultureInfo(Culture.Name == "fr" ? "en" : "fr");
        PropertyChanged?.Invoke(this, new(Binding.IndexerName));
    }
    internal static Binding CreateBinding(string key) =>
        new($"[{key}]") { Source = Current, Mode = BindingMode.OneWay };
    // A class constraint, not DependencyObject: a constraint's type loads with UiLanguage, and
    // ResDiagnostic.Get must run where WPF is absent (the Domain and Services tests).
    internal static T Bind<T>(T target, DependencyProperty property, string key) where T : class
    { BindingOperations.SetBinding((DependencyObject)(object)target, property, CreateBinding(key)); return target; }
}

/// <summary>XAML syntax: Text="{localize:Localize KeyName}".</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocalizeExtension : MarkupExtension
{
    private readonly string _key;
    public LocalizeExtension(string key) => _key = key;
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        UiLanguage.CreateBinding(_key).ProvideValue(serviceProvider);
}
