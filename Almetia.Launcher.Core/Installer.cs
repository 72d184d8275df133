namespace Almetia.Launcher.Core;

/// <summary>
/// Cause per cui un'installazione non va a buon fine. i valori non sono interni: la vista li
/// traduce, perché chi sta premendo "installa gioco" non deve leggere un'eccezione.
/// </summary>
public enum InstallFailure
{
    /// <summary>Manifest non firmato, firma sbagliata o file già installati che non corrispondono.</summary>
    Signature,
    /// <summary>Errori del server Drive o di rete, anche quelli transitori.</summary>
    Network,
    /// <summary>Il link non è un link di condivisione Drive o non punta al manifest.</summary>
    InvalidLink,
    /// <summary>Drive "non può ancora effettuare una scansione": riprovare più tardi.</summary>
    Quota,
    /// <summary>Archivi corrotti.</summary>
    Damaged,
    /// <summary>Spazio insufficiente sul disco di destinazione.</summary>
    Space,
    /// <summary>Errori del file system indipendenti dallo spazio.</summary>
    Disk,
}

/// <summary>La modalità di visualizzazione del gioco.</summary>
public enum DisplayMode
{
    /// <summary>
    /// As the first member, Fullscreen is the value of a DisplayMode that was never set.
    /// </summary>
    Fullscreen,
    /// <summary>Senza bordi alla risoluzione del desktop.</summary>
    Borderless,
    /// <summary>
    /// Members take the values 0, 1 and 2 in order, so reordering them changes what a stored number
    /// means.
    /// </summary>
    Windowed,
}
