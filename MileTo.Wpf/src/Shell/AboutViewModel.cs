/*
 * Supplies everything the About dialog binds to: fixed product and build labels, a hard-coded
 * changelog, and a license panel whose text and badge colors are set by RefreshLicenseInfo. That
 * method takes one of two paths. A signed-in cloud session fills the panel from user preferences
 * and any cached offline token; otherwise the local license service's status picks the case. The
 * license properties are auto-properties without notification, so both paths end in
 * NotifyProperties. ActivateLicenseFile runs a file picker, activates through the service and
 * re-reads the license on success.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MileTo.Infrastructure;
using MileTo.Wpf.Auth;

namespace MileTo.Wpf.Shell;

/// <summary>
/// ViewModel que representa el contenido global del diálogo "Acerca de...",
/// incluyendo metadata de diagnóstico, registros de cambios (changelog) e integración
/// con el estado del sistema de licenciamiento del cliente.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Used only on the local-license path and for activation; a cloud session never consults it.
    /// </summary>
    private readonly ILicenseService licenseService;
    /// <summary>
    /// Index of the visible tab; the dialog's buttons write 0, 1 or 2 here and the view follows
    /// through binding.
    /// </summary>
    private int selectedTabIndex;
    private bool isLicenseMessageError;
    private string licenseMessage = string.Empty;

    public AboutViewModel(ILicenseService? licenseService = null)
    {
        // Falls back to a new LicenseService when none is injected, so the dialog also works with
        // no arguments.
        this.licenseService = licenseService ?? new LicenseService();
        // Filled during construction so the first binding pass already sees license values rather
        // than the empty defaults.
        RefreshLicenseInfo();

        ActivateLicenseFileCommand = new RelayCommand(ActivateLicenseFile);

        // Newest version first; only the first entry carries IsCurrent = true, and the view relies
        // on this order for the latest badge.
        Changelog =
[
            new ChangelogVersion(
                Version: "v1.1.21",
                Date: "Noviembre 2026",
                Tagline: "Actualizaciones transparentes y control de sesión en la nube",
                IsCurrent: true,
                Highlights:
                [
                    new ChangelogItem("Actualización no invasiva: descarga silenciosa en segundo plano y aplicación automática al salir sin interrumpir presupuestos en curso."),
                    new ChangelogItem("Control y revocación remota en tiempo real: sincronización instantánea de estado de suscripción y sesiones con la nube."),
                    new ChangelogItem("Chip de actualización en cabecera: aviso contextual con reinicio rápido en 1 clic."),
                    new ChangelogItem("Protección y cierre de sesión seguro: depuración automática de credenciales y tokens locales al revocar o eliminar licencias.")
                ]),
            new ChangelogVersion(
                Version: "v1.1.20",
                Date: "Noviembre 2026",
                Tagline: "Plantillas PDF personalizables y membrete corporativo",
                IsCurrent: false,
                Highlights:
                [
                    new ChangelogItem("Personalización de marca en ofertas: paleta de colores corporativos (Primario y Acento) con previsualización en vivo en Preferencias."),
                    new ChangelogItem("Condiciones comerciales estándar: edición centralizada de formas de pago, anticipos, multas, validez y plazos."),
                    new ChangelogItem("Propagación automática a documentos: herencia directa de membrete, colores, logo y firma a Cartas de Oferta y Resúmenes Ejecutivos en PDF.")
                ]),
            new ChangelogVersion(
                Version: "v1.1.9",
                Date: "Noviembre 2026",
                Tagline: "Sustitución masiva, zonas y licenciamiento seguro",
                IsCurrent: false,
                Highlights:
                [
                    new ChangelogItem("Sustitución masiva de líneas de producto: panel lateral acoplado para cambio ágil de familias de canalizaciones y conductores con Ctrl+Z."),
                    new ChangelogItem("Gestión rápida de zonas y sectores: panel acoplado para estructurar recintos de cubicación."),
                    new ChangelogItem("Persistencia y seguridad de sesión: huella digital de hardware, validación offline con tolerancia y sincronización centralizada.")
                ]),
            new ChangelogVersion(
                Version: "v1.1.1",
                Date: "Octubre 2026",
                Tagline: "Experiencia ejecutiva, microinteracciones y ergonomía",
                IsCurrent: false,
                Highlights:
                [
                    new ChangelogItem("Hero KPI Bar en Itemizado: métricas directas y oferta en CLP/UF, barra de distribución de costos (Materiales vs MO) y filtro rápido de salud de partidas."),
                    new ChangelogItem("Barra de Estado Enriquecida (Status Bar): selector interactivo CLP/UF, ticker de costo directo/oferta, indicador de red y atajos F1/Ctrl+K."),
                    new ChangelogItem("Atajos de Teclado F1: visualización moderna con Kbd Chips estilizados y buscador reactivo instantáneo."),
                    new ChangelogItem("Microinteracciones y feedback de hover/focus refinados en tablas y botones principales.")
                ]),
            new ChangelogVersion(
                Version: "v1.1.0",
                Date: "Septiembre 2026",
                Tagline: "Navegación por ciclo de vida, cotizaciones y colaboración",
                IsCurrent: false,
                Highlights:
                [
                    new ChangelogItem("Selector de ciclo de vida de proyecto: Presupuesto, Planificación y Ejecución."),
                    new ChangelogItem("Módulo de Solicitudes de Cotización a proveedores con vista previa interactiva y exportación Excel/PDF."),
                    new ChangelogItem("Colaboración por archivo en red compartida (SMB/UNC) con bloqueo cooperativo y auditoría persistente.")
                ])
        ];
    }

    public string ProductName => "MileTo";

    public string ProductSubtitle => "Software Profesional de Presupuestos y Cubicaciones Eléctricas";

    /// <summary>
    /// Read from ProductVersionInfo on every get, so it always matches the shared version source.
    /// </summary>
    public string VersionLabel => ProductVersionInfo.ProductVersionLabel;

    public string ProjectFormatLabel => ProductVersionInfo.ProjectFormatLabel;

    public string CalculationEngineLabel => ProductVersionInfo.CalculationEngineLabel;

    /// <summary>
    /// Example: a schema version of 7 yields "Esquema v7".
    /// </summary>
    public string DatabaseSchemaLabel => $"Esquema v{ProductVersionInfo.DatabaseSchemaVersion}";

    public string RuntimeLabel => ".NET 10.0 (win-x64) · WPF Modern Desktop";

    public string CopyrightText => "© 2026 Tormetor Cost SpA. Todos los derechos reservados.";

    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        // SetProperty raises PropertyChanged only when the new index differs from the stored one.
        set => SetProperty(ref selectedTabIndex, value);
    }

    /// <summary>
    /// Written only inside RefreshLicenseInfo; it raises no change event itself and relies on
    /// NotifyProperties.
    /// </summary>
    public bool IsCloudSubscription { get; private set; }

    /// <summary>
    /// Derived inverse used by bindings; nothing raises a change for it except the explicit call in
    /// NotifyProperties.
    /// </summary>
    public bool IsNotCloudSubscription => !IsCloudSubscription;

    public string LicenseStatusBadge { get; private set; } = string.Empty;

    /// <summary>
    /// Default colors hold only until the first refresh, which runs in the constructor and replaces
    /// them on every path.
    /// </summary>
    public string LicenseStatusBadgeBackground { get; private set; } = "#E0E7FF";

    public string LicenseStatusBadgeForeground { get; private set; } = "#1D4ED8";

    public string LicenseeCompany { get; private set; } = string.Empty;

    public string LicenseeRut { get; private set; } = string.Empty;

    public string LicenseExpirationText { get; private set; } = string.Empty;

    public bool IsLicenseValid { get; private set; }

    public string LicenseMessage
    {
        get => licenseMessage;
        private set
        {
            // SetProperty returns true only on an actual change, and only then is
            // HasLicenseMessage re-announced, since it is computed from the same field.
            if (SetProperty(ref licenseMessage, value))
            {
                OnPropertyChanged(nameof(HasLicenseMessage));
            }
        }
    }

    /// <summary>
    /// A whitespace-only message counts as no message.
    /// </summary>
    public bool HasLicenseMessage => !string.IsNullOrWhiteSpace(licenseMessage);

    public bool IsLicenseMessageError
    {
        get => isLicenseMessageError;
        private set => SetProperty(ref isLicenseMessageError, value);
    }

    /// <summary>
    /// Assigned once in the constructor and never replaced.
    /// </summary>
    public IReadOnlyList<ChangelogVersion> Changelog { get; }

    public IRelayCommand ActivateLicenseFileCommand { get; }

    /// <summary>
    /// Rebuilds every license field from scratch, so calling it again after a login, logout or
    /// activation brings the panel up to date.
    /// </summary>
    public void RefreshLicenseInfo()
    {
        // An active cloud session takes priority over any local license file; the service's status
        // is not read on this path.
        if (SessionManager.IsLoggedIn)
        {
            IsCloudSubscription = true;
            UserPreferences prefs = UserPreferencesStore.Load();
            string userEmail = SessionManager.UserEmail;
            // The token may be null; both badge branches below then show a text without a date.
            OfflineLicenseToken? token = OfflineTokenStore.ReadValidToken(userEmail);

            // Fallback chain: organization name from preferences, then the session display name,
            // then a fixed placeholder.
            string org = !string.IsNullOrWhiteSpace(prefs.OrganizationName)
                ? prefs.OrganizationName
                : (!string.IsNullOrWhiteSpace(SessionManager.UserDisplayName)
                    ? SessionManager.UserDisplayName
                    : "Usuario Tormetor Cost");

            // Example: with an empty letterhead RUT and a non-empty session email, the email is
            // shown; if both are blank the value is "—".
            string rut = !string.IsNullOrWhiteSpace(prefs.LetterheadRut)
                ? prefs.LetterheadRut
                : (!string.IsNullOrWhiteSpace(userEmail) ? userEmail : "—");

            // Trial is inferred from text alone. A RUT starting with "TRIAL" in any case counts,
            // and so does an organization containing "Prueba" or "Trial". Example: an organization
            // named "Empresa Trial" gets the evaluation badge.
            bool isTrial = rut.StartsWith("TRIAL", StringComparison.OrdinalIgnoreCase) ||
                           org.Contains("Prueba", StringComparison.OrdinalIgnoreCase) ||
                           org.Contains("Trial", StringComparison.OrdinalIgnoreCase);

            if (isTrial)
            {
                LicenseStatusBadge = "⚡ PRUEBA DE EVALUACIÓN (TRIAL)";
                LicenseStatusBadgeBackground = "#FEF3C7";
                LicenseStatusBadgeForeground = "#B45309";
                // The token's UTC expiry is converted to local time before formatting as
                // dd/MM/yyyy.
                LicenseExpirationText = token is null
                    ? "Periodo de evaluación activo (tormetor.example)"
                    : $"Expira el {token.ValidUntilUtc.ToLocalTime():dd/MM/yyyy} (Renovación en tormetor.example)";
            }
            else
            {
                LicenseStatusBadge = "💎 SUSCRIPCIÓN COMERCIAL ACTIVA";
                LicenseStatusBadgeBackground = "#DCFCE7";
                LicenseStatusBadgeForeground = "#15803D";
                LicenseExpirationText = token is null
                    ? "Vigente y sincronizado (tormetor.example)"
                    : $"{token.ValidUntilUtc.ToLocalTime():dd/MM/yyyy} (Sincronizado tormetor.example)";
            }

            LicenseeCompany = org;
            LicenseeRut = rut;
            // The cloud path always marks the license valid, whether trial or commercial and with
            // or without a token.
            IsLicenseValid = true;
            NotifyProperties();
            return;
        }

        IsCloudSubscription = false;
        // Both values come from the local service; info may be null in any status, and each case
        // below handles that.
        LicenseStatus status = licenseService.Status;
        LicenseInfo? info = licenseService.CurrentLicense;

        switch (status)
        {
            case LicenseStatus.Valid:
                LicenseStatusBadge = "LICENCIA COMERCIAL VÁLIDA";
                LicenseStatusBadgeBackground = "#DCFCE7";
                LicenseStatusBadgeForeground = "#15803D";
                // Company comes from the license itself when present, otherwise from the service's
                // licensee name.
                LicenseeCompany = info?.Company ?? licenseService.LicenseeCompanyName;
                // A null, empty or whitespace RUT shows "No especificado" in this case.
                LicenseeRut = string.IsNullOrWhiteSpace(info?.Rut) ? "No especificado" : info.Rut;
                // Without license info the text is just "Vigente".
                LicenseExpirationText = info?.ExpiresAt.ToString("dd/MM/yyyy") ?? "Vigente";
                IsLicenseValid = true;
                break;
            case LicenseStatus.GracePeriod:
                LicenseStatusBadge = "PERIODO DE GRACIA";
                LicenseStatusBadgeBackground = "#FEF3C7";
                LicenseStatusBadgeForeground = "#B45309";
                LicenseeCompany = info?.Company ?? licenseService.LicenseeCompanyName;
                // Here only a null RUT becomes "—"; an empty RUT is shown as is.
                LicenseeRut = info?.Rut ?? "—";
                LicenseExpirationText = info is not null ? $"Expira el {info.ExpiresAt:dd/MM/yyyy}" : "Por renovar";
                // The grace period still counts as valid.
                IsLicenseValid = true;
                break;
            case LicenseStatus.Expired:
                LicenseStatusBadge = "LICENCIA EXPIRADA";
                LicenseStatusBadgeBackground = "#FEE2E2";
                LicenseStatusBadgeForeground = "#B91C1C";
                LicenseeCompany = info?.Company ?? licenseService.LicenseeCompanyName;
                LicenseeRut = info?.Rut ?? "—";
                LicenseExpirationText = info is not null ? $"Expiró el {info.ExpiresAt:dd/MM/yyyy}" : "Expirada";
                IsLicenseValid = false;
                break;
            case LicenseStatus.Invalid:
                LicenseStatusBadge = "LICENCIA INVÁLIDA";
                LicenseStatusBadgeBackground = "#FEE2E2";
                LicenseStatusBadgeForeground = "#B91C1C";
                // An invalid signature ignores any license data and shows fixed texts.
                LicenseeCompany = "Firma no válida";
                LicenseeRut = "—";
                LicenseExpirationText = "No aplicable";
                IsLicenseValid = false;
                break;
            // Any other status value lands here and is shown as unactivated evaluation mode.
            default:
                LicenseStatusBadge = "MODO EVALUACIÓN / COMUNITARIO";
                LicenseStatusBadgeBackground = "#F1F5F9";
                LicenseStatusBadgeForeground = "#475569";
                LicenseeCompany = "Licencia no activada";
                LicenseeRut = "—";
                LicenseExpirationText = "Uso de evaluación";
                IsLicenseValid = false;
                break;
        }

        NotifyProperties();
    }

    /// <summary>
    /// Raises change events for every auto-property the refresh writes. A new license property
    /// added to RefreshLicenseInfo must also be listed here, or the view will keep its old value.
    /// </summary>
    private void NotifyProperties()
    {
        OnPropertyChanged(nameof(IsCloudSubscription));
        OnPropertyChanged(nameof(IsNotCloudSubscription));
        OnPropertyChanged(nameof(LicenseStatusBadge));
        OnPropertyChanged(nameof(LicenseStatusBadgeBackground));
        OnPropertyChanged(nameof(LicenseStatusBadgeForeground));
        OnPropertyChanged(nameof(LicenseeCompany));
        OnPropertyChanged(nameof(LicenseeRut));
        OnPropertyChanged(nameof(LicenseExpirationText));
        OnPropertyChanged(nameof(IsLicenseValid));
    }

    /// <summary>
    /// Command body: lets the user pick a license file and activates it through the service.
    /// </summary>
    private void ActivateLicenseFile()
    {
        OpenFileDialog openFileDialog = new()
        {
            Title = "Seleccionar archivo de licencia de MileTo",
            Filter = "Archivo de Licencia (*.qclic)|*.qclic|Todos los archivos (*.*)|*.*",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; cancelling or closing the picker does nothing.
        if (openFileDialog.ShowDialog() == true)
        {
            Result<LicenseInfo, LicenseError> result = licenseService.Activate(openFileDialog.FileName);
            if (result.IsSuccess)
            {
                // Re-reads license state before the success message is set. With a cloud session
                // active the refresh still takes the cloud path, so the panel keeps showing
                // session data.
                RefreshLicenseInfo();
                IsLicenseMessageError = false;
                LicenseMessage = "¡Licencia activada exitosamente!";
            }
            else
            {
                // The error flag is set before the text so the styling matches the message once it
                // appears.
                IsLicenseMessageError = true;
                // The error is interpolated through its string form.
                LicenseMessage = $"Error al activar licencia: {result.Error}";
            }
        }
    }
}
