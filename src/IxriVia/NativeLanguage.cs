/*
 * Maps fixed interface strings, keyed by their Turkish wording, to English, German or French
 * according to a two-letter code held in a static field. The code is loaded once, when the class
 * is first used, from a text file under the local application data folder; if that file is missing
 * or unreadable, the UI culture is used instead. Set changes the code in memory and writes it back
 * to that file. Text resolves one string at a time, and RefreshMenu walks a menu tree and rewrites
 * each item's caption through Text. Because Text also accepts an already translated string and
 * finds its Turkish key, captions can be re-translated in place after each language change without
 * keeping the originals.
 */
using System.Windows.Forms;
using System.Linq;
using System.IO;
namespace IxriVia;

/// <summary>
/// Translates fixed native UI words into the language stored in the shared
/// language file. Never translate user data here, only fixed UI words.
/// </summary>
internal static class NativeLanguage
{
    /// <summary>
    /// Per-user file that stores only the chosen code, read by Read and written by Set. It must
    /// stay declared above language: static initializers run in textual order, and language's
    /// initializer calls Read, which reads this field.
    /// </summary>
    private static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriVia", "language.txt");
    /// <summary>
    /// Current language code, shared by Text and Set. Read trims the file's content but does not
    /// check it. Any value other than en, de or fr makes Text return the Turkish wording; that
    /// includes tr, a blank file or an unlisted culture such as es. Set accepts only tr, en, de or
    /// fr and ignores anything else. It does not update captions already on screen, so callers must
    /// pass them through Text again, for example with RefreshMenu.
    /// </summary>
    private static string language = Read();
    /// <summary>
    /// Falls back to the current UI culture's two-letter name, such as en or de, when the file is
    /// missing or reading it throws. A first run therefore follows the system language until Set
    /// writes the file.
    /// </summary>
    private static string Read() { try { return File.Exists(path) ? File.ReadAllText(path).Trim() : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } catch { return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } }
    /// <summary>
    /// Each array must keep the order English, German, French, because Text picks the element by a
    /// fixed index of 0, 1 or 2. Keys keep their line breaks, trailing spaces and {0}-style
    /// placeholders exactly as callers pass them, because lookup is an exact, case-sensitive match
    /// on the whole string. A string whose placeholders are already filled in will not match and
    /// comes back unchanged. Entries are set through the indexer, so a repeated key would silently
    /// replace the earlier one rather than throw.
    /// </summary>
    private static readonly Dictionary<string, string[]> messages = new() {
        ["Yeni sürümler otomatik indirilip yüklenir. Program yeniden başlayacak."]=["New versions download and install automatically. The application will restart.","Neue Versionen werden automatisch heruntergeladen und installiert. Die Anwendung wird neu gestartet.","Les nouvelles versions sont téléchargées et installées automatiquement. L’application redémarrera."],
        ["Güncelleme otomatik yüklenir. Program kapanıp yeniden başlayacak. Lütfen bekleyin."]=["The update installs automatically. The application will close and restart. Please wait.","Das Update wird automatisch installiert. Die Anwendung wird geschlossen und neu gestartet. Bitte warten.","La mise à jour s’installe automatiquement. L’application se fermera puis redémarrera. Veuillez patienter."],
        ["Paket doğrulandı. Kurulum başlatılıyor…"]=["Package verified. Starting installation…","Paket geprüft. Installation wird gestartet…","Paquet vérifié. Démarrage de l’installation…"],
        ["Program kapanıyor. Güncellemeden sonra yeniden başlayacak."]=["Closing application. It will restart after updating.","Die Anwendung wird geschlossen und nach dem Update neu gestartet.","Fermeture de l’application. Elle redémarrera après la mise à jour."],
        ["Paket doğrulanıyor…"]=["Verifying package…","Paket wird geprüft…","Vérification du paquet…"],
        ["Güncelleme yükleniyor. Program otomatik yeniden başlayacak."]=["Installing update. The application will restart automatically.","Update wird installiert. Die Anwendung wird automatisch neu gestartet.","Installation de la mise à jour. L’application redémarrera automatiquement."],
        ["Program yeniden başlatılıyor…"]=["Restarting application…","Anwendung wird neu gestartet…","Redémarrage de l’application…"],
        ["Güncelleme tamamlanamadı. Mevcut sürümünüz korunuyor."]=["Update could not finish. Your current version is preserved.","Update konnte nicht abgeschlossen werden. Ihre aktuelle Version bleibt erhalten.","La mise à jour n’a pas pu aboutir. Votre version actuelle est conservée."],
        ["İşletme paneli"]=["Business panel","Betriebspanel","Panneau de gestion"],
        ["Yeni sürüm hazır: {0}\nMevcut sürüm: {1}\n\nŞimdi güncellemek ister misiniz? İndirme tamamlanınca program kapanacak ve kurulumdan sonra yeniden açılacak. Önce devam eden işlemlerinizi kaydedin. Hesabınız ve restoran verileriniz korunur.{2}"]=["New version available: {0}\nCurrent version: {1}\n\nUpdate now? The application will close when the download finishes and reopen after installation. Save your work first. Your account and restaurant data are preserved.{2}","Neue Version verfügbar: {0}\nAktuelle Version: {1}\n\nJetzt aktualisieren? Nach dem Download wird die App geschlossen und nach der Installation neu geöffnet. Speichern Sie vorher Ihre Arbeit. Konto und Restaurantdaten bleiben erhalten.{2}","Nouvelle version disponible : {0}\nVersion actuelle : {1}\n\nMettre à jour maintenant ? L’application se fermera après le téléchargement et se rouvrira après installation. Enregistrez votre travail. Votre compte et les données sont conservés.{2}"],
        ["\nBu paket henüz kod imzalı değildir; Windows güvenlik uyarısı gösterebilir."]=["\nThis package is not code signed yet; Windows may show a security warning.","\nDieses Paket ist noch nicht codesigniert; Windows kann eine Sicherheitswarnung anzeigen.","\nCe paquet n’est pas encore signé ; Windows peut afficher un avertissement de sécurité."],
        ["Yenile"]=["Refresh","Aktualisieren","Actualiser"],
        ["Normal boyut"]=["Actual size","Originalgröße","Taille normale"],
        ["Ayarlar"]=["Settings","Einstellungen","Paramètres"],
        ["Tam ekran"]=["Full screen","Vollbild","Plein écran"],
        ["Pencere modu"]=["Windowed mode","Fenstermodus","Mode fenêtré"],
        ["Bağlantı kurulamadı. Yeniden denemek için dokunun."]=["Connection failed. Tap to retry.","Verbindung fehlgeschlagen. Zum Wiederholen tippen.","Connexion impossible. Touchez pour réessayer."],
        ["Android System WebView uygulamasını güncelleyin."]=["Update Android System WebView.","Android System WebView aktualisieren.","Mettez à jour Android System WebView."],
        ["Sunucuya şu anda ulaşılamıyor. Yeniden deneyin."]=["Server unavailable. Try again.","Server derzeit nicht erreichbar. Erneut versuchen.","Serveur indisponible. Réessayez."],
        ["Güvenli bağlantı kurulamadı. Ağınızı kontrol edip yeniden deneyin."]=["Secure connection failed. Check your network and try again.","Sichere Verbindung fehlgeschlagen. Netzwerk prüfen und erneut versuchen.","Connexion sécurisée impossible. Vérifiez le réseau et réessayez."],
        ["Bağlantı kurulamadı. İnternet bağlantınızı kontrol edip yeniden deneyin."]=["Connection failed. Check your internet and try again.","Verbindung fehlgeschlagen. Internetverbindung prüfen und erneut versuchen.","Connexion impossible. Vérifiez Internet et réessayez."],
        ["Dosya İndirilenler klasörüne kaydedildi."]=["File saved to Downloads.","Datei im Downloadordner gespeichert.","Fichier enregistré dans Téléchargements."],
        ["Çıkmak için geri tuşuna bir kez daha basın."]=["Press back again to exit.","Zum Beenden erneut Zurück drücken.","Appuyez de nouveau sur Retour pour quitter."],
        ["Servis ekranını kontrol edin."]=["Check the service screen.","Servicebildschirm prüfen.","Consultez l’écran de service."],
        ["Garson çağrıları"]=["Waiter requests","Serviceanfragen","Appels au serveur"],
        ["Geciken siparişler"]=["Overdue orders","Verspätete Bestellungen","Commandes en retard"],
        ["LANBEDOR tarafından geliştirildi"]=["Developed by LANBEDOR","Entwickelt von LANBEDOR","Développé par LANBEDOR"],
        ["İşletme ekranınız hazırlanıyor…"]=["Preparing your business panel…","Ihr Betriebspanel wird vorbereitet…","Préparation de votre panneau de gestion…"],
        ["Bağlantı beklenenden uzun sürüyor. İnternet bağlantınızı kontrol edebilirsiniz."]=["Connection is taking longer than expected. Check your internet connection.","Die Verbindung dauert länger als erwartet. Prüfen Sie Ihre Internetverbindung.","La connexion prend plus de temps que prévu. Vérifiez votre connexion Internet."],
        ["Geçersiz sürüm bilgisi."]=["Invalid version information.","Ungültige Versionsinformationen.","Informations de version invalides."],
        ["Geçersiz güncelleme adresi."]=["Invalid update address.","Ungültige Update-Adresse.","Adresse de mise à jour invalide."],
        ["Geçersiz paket doğrulama bilgisi."]=["Invalid package verification data.","Ungültige Paketprüfdaten.","Données de vérification du paquet invalides."],
        ["Geçersiz paket boyutu."]=["Invalid package size.","Ungültige Paketgröße.","Taille du paquet invalide."],
        ["Güncelleme bilgisi çok büyük."]=["Update information is too large.","Update-Informationen zu groß.","Informations de mise à jour trop volumineuses."],
        ["Paket boyutu eşleşmiyor."]=["Package size does not match.","Paketgröße stimmt nicht überein.","La taille du paquet ne correspond pas."],
        ["Paket boyutu aşıldı."]=["Package size exceeded.","Paketgröße überschritten.","Taille du paquet dépassée."],
        ["İndirilen paket doğrulanamadı. Mevcut sürümünüz korunuyor."]=["Downloaded package verification failed. Your current version is preserved.","Heruntergeladenes Paket konnte nicht geprüft werden. Ihre aktuelle Version bleibt erhalten.","Vérification du paquet impossible. Votre version actuelle est conservée."],
        ["Güncellemeleri kontrol et"]=["Check for updates","Nach Updates suchen","Rechercher des mises à jour"],
        ["Tabnex hazırlanıyor…"]=["Preparing Tabnex…","Tabnex wird vorbereitet…","Préparation de Tabnex…"],
        ["Görünüm"]=["View","Ansicht","Affichage"],
        ["Paneli aç"]=["Open panel","Panel öffnen","Ouvrir le panneau"],
        ["Yakınlaştır"]=["Zoom in","Vergrößern","Agrandir"],
        ["Uzaklaştır"]=["Zoom out","Verkleinern","Réduire"],
        ["Programı kapat"]=["Close application","Programm schließen","Fermer l’application"],
        ["Küçült"]=["Minimize","Minimieren","Réduire la fenêtre"],
        ["En güncel sürümü kullanıyorsunuz: "]=["You are using the latest version: ","Sie verwenden die neueste Version: ","Vous utilisez la dernière version : "],
        ["Tabnex güncellemesi"]=["Tabnex update","Tabnex-Update","Mise à jour Tabnex"],
        ["Güncelleme kontrolü yapılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin. Mevcut sürümünüz çalışmaya devam eder."]=["Could not check for updates. Check your internet and retry. Your current version keeps working.","Updates konnten nicht geprüft werden. Internet prüfen und erneut versuchen. Ihre aktuelle Version funktioniert weiter.","Impossible de rechercher les mises à jour. Vérifiez Internet et réessayez. La version actuelle reste utilisable."],
        ["Tabnex güncelleniyor"]=["Updating Tabnex","Tabnex wird aktualisiert","Mise à jour de Tabnex"],
        ["Yeni sürüm indiriliyor…"]=["Downloading new version…","Neue Version wird heruntergeladen…","Téléchargement de la nouvelle version…"],
        ["İptal"]=["Cancel","Abbrechen","Annuler"],
        ["Güncelleme iptal edildi. Mevcut sürümünüz korunuyor."]=["Update cancelled. Your current version is preserved.","Update abgebrochen. Ihre aktuelle Version bleibt erhalten.","Mise à jour annulée. Votre version actuelle est conservée."],
        ["Güncelleme kurulamadı. Mevcut sürümünüz korunuyor; daha sonra yeniden deneyin."]=["Update installation failed. Your current version is preserved; try again later.","Update-Installation fehlgeschlagen. Ihre aktuelle Version bleibt erhalten; später erneut versuchen.","Installation impossible. Votre version actuelle est conservée ; réessayez plus tard."],
        ["Bağlantı açılamadı. Varsayılan tarayıcınızı kontrol edin."]=["Could not open link. Check your default browser.","Link konnte nicht geöffnet werden. Standardbrowser prüfen.","Impossible d’ouvrir le lien. Vérifiez votre navigateur par défaut."],
        ["İşletme paneline bağlanılıyor…"]=["Connecting to business panel…","Verbindung zum Betriebspanel…","Connexion au panneau de gestion…"],
        ["Yükleniyor…"]=["Loading…","Wird geladen…","Chargement…"],
        ["Panel yüklenemedi. İnternet bağlantınızı kontrol edip yeniden deneyin."]=["Could not load panel. Check your internet and retry.","Panel konnte nicht geladen werden. Internet prüfen und erneut versuchen.","Impossible de charger le panneau. Vérifiez Internet et réessayez."],
        ["Panel durdu. Programı kapatıp yeniden açın."]=["Panel stopped. Restart the application.","Panel angehalten. Programm neu starten.","Le panneau s’est arrêté. Redémarrez l’application."],
        ["Microsoft WebView2 gerekli. Kurulum dosyasını yeniden çalıştırın."]=["Microsoft WebView2 is required. Run the installer again.","Microsoft WebView2 erforderlich. Installation erneut ausführen.","Microsoft WebView2 est nécessaire. Relancez l’installation."],
        ["Panel başlatılamadı. Yeniden deneyin veya programı tekrar kurun."]=["Could not start panel. Retry or reinstall the application.","Panel konnte nicht gestartet werden. Erneut versuchen oder neu installieren.","Impossible de démarrer le panneau. Réessayez ou réinstallez l’application."],
        ["Daha akıllı bir servis deneyimi."]=["A smarter service experience.","Ein intelligenteres Serviceerlebnis.","Un service plus intelligent."],
        ["Hoş geldiniz. İşletme paneliniz açılıyor…"]=["Welcome. Opening your business panel…","Willkommen. Ihr Betriebspanel wird geöffnet…","Bienvenue. Ouverture de votre panneau de gestion…"],
        ["Güncelleme başlatılamadı."]=["Could not start update.","Update konnte nicht gestartet werden.","Impossible de démarrer la mise à jour."],
        ["Güncelleme yardımcısı çalıştırılamadı. Mevcut program açık kalıyor."]=["Could not start update helper. The current application stays open.","Update-Assistent konnte nicht gestartet werden. Das aktuelle Programm bleibt geöffnet.","Impossible de lancer l’assistant de mise à jour. L’application reste ouverte."],
        ["Dosya kaydedilemedi."]=["Could not save file.","Datei konnte nicht gespeichert werden.","Impossible d’enregistrer le fichier."],
        ["Yeniden dene"]=["Retry","Erneut versuchen","Réessayer"]
    };
    // Keys are the Turkish source texts; values hold English, German and French.
    public static void Set(string code) { if (code is not "tr" and not "en" and not "de" and not "fr") return; language = code; try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, code); } catch { } }
    /// <summary>
    /// Recurses through each ToolStripMenuItem's DropDownItems, so nested submenus are covered at
    /// any depth; other item types are translated but not descended into. The reverse lookup in
    /// Text is what lets this run again after each Set. For example, an item showing Einstellungen
    /// becomes Paramètres when the code is fr, and Ayarlar when it is tr.
    /// </summary>
    public static void RefreshMenu(ToolStripItemCollection items) { foreach (ToolStripItem item in items){ item.Text = Text(item.Text); if (item is ToolStripMenuItem menu) RefreshMenu(menu.DropDownItems); } }
    /// <summary>
    /// Resolves one fixed string to the current language in up to two steps: an exact key lookup,
    /// then a reverse search of the translations.
    /// </summary>
    public static string Text(string source)
    {
        // Maps the code to the array position; tr and any unknown code give -1, meaning no
        // translation, so the Turkish key is returned.
        int index = language is "en" ? 0 : language is "de" ? 1 : language is "fr" ? 2 : -1;
        // A direct hit happens when the caller passes the Turkish source text, which is the normal
        // case for captions set in code.
        if (!messages.TryGetValue(source, out var values))
        {
            // Otherwise every translation array is searched for the text, so a caption already
            // shown in English, German or French can be mapped back to its entry. This scans the
            // whole table and takes the first entry that contains the text. Two entries sharing a
            // translation would both resolve to whichever is met first.
            var match = messages.FirstOrDefault(entry => entry.Value.Contains(source));
            // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
            // matches. Only a real match replaces source with the Turkish key, which is the value
            // tr (index -1) returns.
            if (match.Key != null) { source = match.Key; values = match.Value; }
        }
        // Text found nowhere is returned unchanged in every language, so unknown or user-supplied
        // strings pass through untouched. Example: with de, Yenile returns Aktualisieren; with tr,
        // Refresh returns Yenile.
        return index < 0 || values == null ? source : values[index];
    }
}
