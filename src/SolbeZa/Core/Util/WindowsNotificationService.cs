/*
 * Shows Windows toast notifications from this desktop process in two kinds: mirrored phone app
 * notifications with up to three action buttons, and a file-received notice. Initialize must run
 * first. It sets an explicit AppUserModelID for the process, creates the icon cache folder and
 * writes a display name for that ID under HKCU; both Show methods return silently until it has
 * run. Each notification is built as toast XML with escaped text and passed to ShowXml. ShowXml
 * tags it, sets it to expire after a minute and routes activation through HandleToastActivated.
 * That handler parses the nid/action arguments and raises ToastActionInvoked on the WPF
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using SolbeZa.Models;

namespace SolbeZa.Core.Util
{
    public static class WindowsNotificationService
    {
        // Кэш иконок: AppID (com.whatsapp) → путь к файлу .png
        private static readonly string _iconCacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolbeZa", "NotifIcons");

        // Регистрируем явный AUMID нашего приложения.
        // После этого toast-уведомления привязываются к нашему исполняемому файлу,
        // а не к IAM (inetres.admin.exe), которая вызывает 0x803F0001.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string AppID);

        /// <summary>
        /// The same string is used for the process ID, the registry key and CreateToastNotifier, so
        /// all three stay in step.
        /// </summary>
        private const string AppId = "SolbeZa.WinApp";

        /// <summary>
        /// Carries what a toast click produced to ToastActionInvoked subscribers.
        /// </summary>
        public sealed class ToastActionInvocationEventArgs : EventArgs
        {
            public ToastActionInvocationEventArgs(string notificationId, string? actionName, string? replyText, bool openNotifications)
                => (NotificationId, ActionName, ReplyText, OpenNotifications) = (notificationId, actionName, replyText, openNotifications);

            public string NotificationId { get; }
            public string? ActionName { get; }
            public string? ReplyText { get; }
            /// <summary>
            /// True when no action name came back, which means the toast body itself was clicked.
            /// </summary>
            public bool OpenNotifications { get; }
        }

        /// <summary>
        /// Raised on the WPF dispatcher with a null sender.
        /// </summary>
        public static event EventHandler<ToastActionInvocationEventArgs>? ToastActionInvoked;

        /// <summary>
        /// Set before setup runs, so a failed setup is never retried and later Show calls still go
        /// ahead.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            try
            {
                // Сначала задаём явный AUMID процесса, затем регистрируем его в реестре
                SetCurrentProcessExplicitAppUserModelID(AppId);
                Directory.CreateDirectory(_iconCacheDir);
                RegisterAumid();
            }
            catch (Exception)
            {
            }
        }

        // Регистрирует AUMID→DisplayName в реестре.
        // Это требуется даже для un-packaged (desktop WPF) приложений.
        private static void RegisterAumid()
        {
            try
            {
                // CreateSubKey opens an existing key or creates it, so repeated runs are harmless;
                // the key is disposed by using.
                using var key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey($@"SOFTWARE\Classes\AppUserModelId\{AppId}");
                key.SetValue("DisplayName", "Droid2PC");
            }
            catch (Exception)
            {
            }
        }

        // ── уведомление Android ───────────────────────────────────────────
        public static void ShowAndroidNotification(AppNotification notif, string? iconFilePath = null)
        {
            if (!_initialized) return;

            try
            {
                // The icon element is added only when the file exists; otherwise the XML has no
                // image.
                bool hasIcon = iconFilePath != null && File.Exists(iconFilePath);
                // Windows принимает file:///C:/... обязательно со слешами "/"
                string? uriStr = hasIcon
                    ? iconFilePath!.Replace("&", "&amp;").Replace("\\", "/")
                    : null;

                string iconImg = uriStr == null
                    ? ""
                    : $"<image placement=\"appLogoOverride\" hint-crop=\"circle\" src=\"{uriStr}\"/>";

                string title = Escape(notif.App);     // название приложения
                string line1 = Escape(notif.Title);   // заголовок уведомления
                string line2 = Escape(notif.Body);    // текст уведомления

                // The body text element is left out when empty, so the toast has no blank line.
                string bodyBlock = string.IsNullOrEmpty(line2)
                    ? ""
                    : $"<text hint-maxLines=\"3\">{line2}</text>";

                string actionsXml = BuildNotificationActionsXml(notif);

                // The launch attribute carries the nid. "&amp;" becomes "&" once the XML is
                // parsed, which is the separator ParseArguments splits on. A body click carries no
                // action name.
                string xml =
                    $"<toast launch=\"view=notifications&amp;nid={EscapeAttribute(notif.Nid)}\">" +
                       "<visual>" +
                        "<binding template=\"ToastGeneric\">" +
                          iconImg +
                          $"<text hint-style=\"header\">{title}</text>" +
                          $"<text>{line1}</text>" +
                          bodyBlock +
                        "</binding>" +
                       "</visual>" +
                       actionsXml +
                    "</toast>";

                // Nid becomes the toast tag and Package its group, which lets the toast be matched
                // back on activation.
                ShowXml(xml, notif.Nid, notif.Package);
            }
            catch (Exception)
            {
            }
        }

        // ── системное уведомление (файл получен и т.д.) ──────────────────
        public static void ShowFileReceived(string fileName, string savedPath)
        {
            if (!_initialized) return;
            try
            {
                string folder = Escape(Path.GetDirectoryName(savedPath) ?? "");
                string safe   = Escape(fileName);
                string xml =
                    "<toast>" +
                      "<visual><binding template=\"ToastGeneric\">" +
                        "<text hint-style=\"header\">Файл получен</text>" +
                        $"<text>{safe}</text>" +
                        $"<text>Сохранён в {folder}</text>" +
                      "</binding></visual>" +
                    "</toast>";
                // A fresh GUID in "N" form, 32 hex digits, gives each notice its own tag under one
                // fixed group.
                ShowXml(xml, Guid.NewGuid().ToString("N"), "FileReceived");
            }
            catch (Exception) { }
        }

        // ── общий метод отправки XML ──────────────────────────────────────
        private static void ShowXml(string xml, string tag, string group)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                // Tag and Group are cut to their first 64 characters. Example: a 70-character nid
                // keeps characters 0 to 63. The toast expires one minute after it is shown.
                var toast = new ToastNotification(doc)
                {
                    Tag      = tag.Length > 64 ? tag[..64] : tag,
                    Group    = group.Length > 64 ? group[..64] : group,
                    SuppressPopup = false,
                    ExpirationTime = DateTimeOffset.UtcNow.AddMinutes(1),
                    Priority = ToastNotificationPriority.High,
                };
                // Captures the untruncated tag as the fallback id for clicks whose arguments carry
                // no nid.
                toast.Activated += (_, args) => HandleToastActivated(tag, args);

                // Используем явный AUMID вместо пустого "" —
                // Windows не будет использовать IAM и не выдаст 0x803F0001
                var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
                notifier.Show(toast);
            }
            catch (System.Runtime.InteropServices.COMException ex)
                when (ex.HResult == unchecked((int)0x803E0107))
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes a base64 or data-URI icon into a per-package PNG, with dots and slashes replaced
        /// by underscores. Example: "com.example.app" becomes com_example_app.png. A file that
        /// already exists is reused without rewriting. The result is a file URI, or null on empty
        /// input or any error.
        /// </summary>
        private static string? GetOrSaveIcon(string package, string dataUri)
        {
            if (string.IsNullOrEmpty(package) || string.IsNullOrEmpty(dataUri)) return null;
            try
            {
                var safe = package.Replace('.', '_').Replace('/', '_');
                var path = Path.Combine(_iconCacheDir, safe + ".png");
                if (!File.Exists(path))
                {
                    var commaIdx = dataUri.IndexOf(',');
                    var b64 = commaIdx >= 0 ? dataUri[(commaIdx + 1)..] : dataUri;
                    File.WriteAllBytes(path, Convert.FromBase64String(b64));
                }
                return new Uri(path).AbsoluteUri;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// "&amp;" is replaced first so that the entities produced by later replacements are not
        /// escaped again. Example: "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        private static string Escape(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        private static string BuildNotificationActionsXml(AppNotification notif)
        {
            // Reply-type actions are dropped and at most the first three others are kept.
            var actions = notif.Actions
                .Where(action => !string.Equals(action.Type, "reply", StringComparison.OrdinalIgnoreCase))
                .Take(3)
                .ToList();
            if (actions.Count == 0) return string.Empty;

            var xml = new StringBuilder("<actions>");
            foreach (var action in actions)
            {
                // nid and the action name are percent-encoded so "&" or "=" inside them cannot
                // break parsing. Example: Nid "a&b" is sent as "a%26b".
                var args = $"nid={Uri.EscapeDataString(notif.Nid)}&amp;action={Uri.EscapeDataString(action.Name)}";
                xml.Append($"<action content=\"{Escape(action.Name)}\" activationType=\"foreground\" arguments=\"{args}\"/>");
            }
            xml.Append("</actions>");
            return xml.ToString();
        }

        private static string EscapeAttribute(string? value) => Escape(value);

        private static void HandleToastActivated(string defaultNotificationId, object args)
        {
            var raw = ExtractActivatedArguments(args);
            var userInput = ExtractUserInput(args);
            var parsed = ParseArguments(raw);
            // Falls back to the toast's own tag when the arguments lack a nid or it is blank.
            var notificationId = parsed.TryGetValue("nid", out var nid) && !string.IsNullOrWhiteSpace(nid)
                ? nid
                : defaultNotificationId;

            string? actionName = parsed.TryGetValue("action", out var action) ? action : null;
            var openNotifications = string.IsNullOrWhiteSpace(actionName);

            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ToastActionInvoked?.Invoke(null, new ToastActionInvocationEventArgs(
                    notificationId,
                    actionName,
                    userInput,
                    openNotifications));
            }));
        }

        /// <summary>
        /// Read by reflection because args is typed as object. A missing property or an error gives
        /// an empty string, which leads to an empty dictionary and the fallback id.
        /// </summary>
        private static string ExtractActivatedArguments(object args)
        {
            try
            {
                var prop = args.GetType().GetProperty("Arguments");
                return prop?.GetValue(args)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns only the first value of the user input; no input, or an unexpected type, gives
        /// null.
        /// </summary>
        private static string? ExtractUserInput(object args)
        {
            try
            {
                var prop = args.GetType().GetProperty("UserInput");
                if (prop?.GetValue(args) is not System.Collections.Generic.IReadOnlyDictionary<string, object> userInput || userInput.Count == 0)
                    return null;

                return userInput.Values.FirstOrDefault()?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys ignore case, a later duplicate key overwrites an earlier one, and a key without "="
        /// maps to an empty string. Splitting on the first "=" only keeps any later "=" inside the
        /// value. Example: "nid=a%26b&amp;action=Open" gives {nid: "a&amp;b", action: "Open"}.
        /// </summary>
        private static Dictionary<string, string> ParseArguments(string? args)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(args)) return dict;

            foreach (var pair in args.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                var key = Uri.UnescapeDataString(kv[0]);
                var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
                dict[key] = value;
            }
            return dict;
        }
    }
}
