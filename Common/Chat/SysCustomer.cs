/*
 * Holds one chat participant (a customer, monitor or studio entry) as a bindable WPF model. Static
 * factory overloads build each entry, either from plain arguments or from an incoming request
 * payload. They turn the payload's type code or font colour into a tier, its bit string into
 * returning/good/credit flags, its status and level into a combined level string, and its device
 * string into toy-device flags. The read-only properties then turn those stored values into
 * Visibility values, padded strings and image paths for the chat list. While the entry is
 * displayed, the UI only refreshes when UpdateTimeleft raises change notifications for the
 * countdown.
 */
using Common.Chat.Messages;
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Media;

namespace Common.Chat
{
	/// <summary>
	/// A bindable participant entry, created only through the static CreateCustomer and
	/// CreateMonitor factories shown here; every display property is computed on read from the
	/// plain stored values.
	/// </summary>
	public class SysCustomer : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property when something is subscribed. The
        /// auto-properties below never call it from their setters, so a value changed after binding
        /// reaches the UI only if the caller then passes that property's name here, as
        /// UpdateTimeleft does.
        /// </summary>
        public void NotifyPropertyChanged(String propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Parsed with int.Parse from the payload's token string by the payload overloads; the
        /// argument-based factories leave it at 0.
        /// </summary>
        public int Token { get; set; }
        public string Username { get; set; }
        public string NickName { get; set; }
        /// <summary>
        /// Holds the tier name ("vip", "premium", "guest", "basic") or "monitor"/"studio". UserType
        /// repeats the tier but is set only by the request and group-chat payload overloads.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// An ARGB colour string of the form "#AARRGGBB". The payload overloads build it by putting
        /// an opaque "FF" alpha in front of the payload's six-digit colour.
        /// </summary>
        public string FontColor { get; set; }
        public string UserType { get; set; }
        public bool IsInShowTimer { get; set; }
        public bool IsReturningCustomer { get; set; }
        public bool IsGoodCustomer { get; set; }
        public bool HasCreditsToSpend { get; set; }
        public bool HasNote { get; set; }
        /// <summary>
        /// The countdown that InShowTimeLeft formats. UpdateTimeleft lowers it by one per call; the
        /// show overload starts it at 0.
        /// </summary>
        public int SecondsRemaining { get; set; }
        public int UserId { get; set; }
        public bool IsOnCam2Cam { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Holds the combined level string built by the payload factories. It stays empty when
        /// status or level is missing or the status is outside 1 to 10.
        /// </summary>
        public string Level { get; set; }
        public bool HasRewardBadge { get; set; }
        public bool Referred { get; set; }
        public bool Converted { get; set; }

        /// <summary>
        /// ShowFeelAppIcon comes from a caller argument. FeelAppBoth, FeelAppRead and Devices come
        /// from the payload's device string. No shown factory ever sets FeelAppWrite to true.
        /// </summary>
        public bool ShowFeelAppIcon { get; set; }
        public bool FeelAppBoth { get; set; }
        public bool FeelAppRead { get; set; }
        public bool FeelAppWrite { get; set; }
        public string Devices { get; set; }

        /// <summary>
        /// Formats SecondsRemaining as minutes and seconds with integer division and remainder,
        /// e.g. 125 gives mins 2 and secs 5.
        /// </summary>
        public string InShowTimeLeft
        {
            get
            {
                int mins = SecondsRemaining / 60;
                int secs = SecondsRemaining % 60;
                // Each part gets a leading zero only when it is below 10, so 125 becomes "02:05".
                // Minutes of 10 or more are printed as they are, so 754 becomes "12:34".
                return String.Format("{0}{1}:{2}{3}", mins < 10 ? "0" : "", mins, secs < 10 ? "0" : "", secs);
            }
        }

        /// <summary>
        /// This and the following Visibility getters map one flag to Visible or Hidden. Hidden,
        /// unlike Collapsed, keeps the element's layout space in WPF, so a row keeps the same shape
        /// whether or not its icon shows.
        /// </summary>
        public Visibility ReturningIconVisible
        {
            get
            {
                if (IsReturningCustomer)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public Visibility GoodIconVisible
        {
            get
            {
                if (IsGoodCustomer)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public Visibility CreditIconVisible
        {
            get
            {
                if (HasCreditsToSpend)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }


        }

        public Visibility NoteIconVisible
        {
            get
            {
                if (HasNote)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }


        }

        public Visibility InShowTimerVisible
        {
            get
            {
                if (IsInShowTimer)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility Cam2CamButtonVisible
        {
            get
            {
                if (IsOnCam2Cam)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility BadgeIconVisible
        {
            get
            {
                if (HasRewardBadge)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility ReferredIconVisible
        {
            get
            {
                if (Referred)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility ConvertedIconVisible
        {
            get
            {
                if (Converted)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility FeelAppIconBothVisible
        {
            get
            {
                if (FeelAppBoth)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility FeelAppIconReadVisible
        {
            get
            {
                if (FeelAppRead)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        public Visibility FeelAppIconWriteVisible
        {
            get
            {
                if (FeelAppWrite)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returns the string "25" when the entry has a reward badge and "0" otherwise. Because it
        /// is a string, a binding target must accept a numeric string.
        /// </summary>
        public string BadgeVisible
        {
            get
            {
                if (HasRewardBadge)
                    return "25";
                else
                    return "0";
            }
        }

        /// <summary>
        /// Same "25"/"0" pattern as BadgeVisible, keyed on the ShowFeelAppIcon argument passed to
        /// the factory rather than on the device flags.
        /// </summary>
        public string FeelAppVisible
        {
            get
            {                
				if (ShowFeelAppIcon)
                    return "25";
                else
                    return "0";
            }
        }
        /// <summary>
        /// Maps a Status of "1" through "10" to the image resource with that number, using a
        /// pack-style component path into the application's resources. Any other value, including
        /// null or "0", falls through to 0.png.
        /// </summary>
        public string ImageSource
        {
            get
            {
                if (Status == "1")
                    return "/Performer Application v5.x;component/Resources/1.png";
                else if (Status == "2")
                    return "/Performer Application v5.x;component/Resources/2.png";
                else if (Status == "3")
                    return "/Performer Application v5.x;component/Resources/3.png";
                else if (Status == "4")
                    return "/Performer Application v5.x;component/Resources/4.png";
                else if (Status == "5")
                    return "/Performer Application v5.x;component/Resources/5.png";
                else if (Status == "6")
                    return "/Performer Application v5.x;component/Resources/6.png";
                else if (Status == "7")
                    return "/Performer Application v5.x;component/Resources/7.png";
                else if (Status == "8")
                    return "/Performer Application v5.x;component/Resources/8.png";
                else if (Status == "9")
                    return "/Performer Application v5.x;component/Resources/9.png";
                else if (Status == "10")
                    return "/Performer Application v5.x;component/Resources/10.png";
                else
                    return "/Performer Application v5.x;component/Resources/0.png";
            }
        }

        /// <summary>
        /// Builds an entry from plain arguments. Tier and colour come from the type code; Token,
        /// UserType, the device flags and the timer fields keep their defaults.
        /// </summary>
        public static SysCustomer CreateCustomer(String username, String nickname, String type, bool returning, bool good, bool credits, bool notes, String status, String level, Int32 id, bool referred, bool converted)
        {
            string tier;
            string color;

            // Codes "7", "6" and "8" select vip, premium and guest, each with a fixed ARGB colour.
            // Any other code, including null, becomes basic.
            if (type == "7")
            {
                tier = "vip";
                color = "#FFFFCC00";
            }
            else if (type == "6")
            {
                tier = "premium";
                color = "#FFFFFFFF";
            }
            else if (type == "8")
            {
                tier = "guest";
                color = "#FF808080";
            }
            else
            {
                tier = "basic";
                color = "#FFFFFFFF";
            }
            // Whatever branch runs, at most one of referred and converted ends up true, and
            // referred wins. For example referred=true, converted=true gives referred only;
            // referred=false, converted=true keeps converted; both false stay false.
            if ((referred)) // From the rules for the Dashboard. Good=Quality Referred=Referred
            {
                if ((converted != false)) // If Referred is true and Converted is not false...
                {
                    referred = true;
                    converted = false;
                }
                else
                {
                    if ((referred)) // If Referred is true...
                    {
                        referred = true;
                        converted = false;
                    }
                }
            }
            else
            {
                if ((converted)) // If Converted is true...
                {
                    referred = false;
                    converted = true;
                }
            }


            // The factory copies both arguments as given into Username and NickName and stores
            // Level and Status unchanged, without the level encoding the payload overloads apply.
            SysCustomer cust = new SysCustomer();
            cust.Username = username;
            cust.NickName = nickname;
            cust.FontColor = color;
            cust.Type = tier;
            cust.HasCreditsToSpend = credits;
            cust.HasNote = notes;
            cust.IsGoodCustomer = good;
            cust.IsReturningCustomer = returning;
            cust.UserId = id;
            cust.Status = status;
            cust.Level = level;
            cust.Referred = referred;
            cust.Converted = converted;
            return cust;
        }

        /// <summary>
        /// Builds a customer from an add request. Tier comes from CustomerType, the flags come from
        /// the Bits string, and referral state is read from the payload only when the caller passes
        /// isReferred. The level is encoded from Status and Level.
        /// </summary>
        public static SysCustomer CreateCustomer(CustomerAddRequestPayload data, Boolean hasNote = false, Boolean hasReward = false, Boolean isReferred = false, Boolean showFeelApp = false)
        {
            string tier;
            string color;
            String lvl = "";
            bool good;
            bool hascredit;
            bool returning;
            bool referred;
            bool converted;
            int status;
            int level;

            if (data.CustomerType == "7")
                tier = "vip";
            else if (data.CustomerType == "6")
                tier = "premium";
            else if (data.CustomerType == "8")
                tier = "guest";
            else
                tier = "basic";

            // Reads fixed positions of Bits: index 4 is returning, 5 is credits, 6 is good, and
            // only the character '1' counts as true. Bits must have at least seven characters, or
            // the string indexer throws IndexOutOfRangeException.
            returning = data.Bits[4] == '1';
            good = data.Bits[6] == '1';
            hascredit = data.Bits[5] == '1';
            // Prepends "FF" to the payload colour, so "FFCC00" becomes "#FFFFCC00". The payload
            // value is expected to be six hex digits with no '#'.
            color = "#FF" + data.FontColor;

            referred = false;
            converted = false;
            // When isReferred is false, both outputs stay false whatever the payload says. When it
            // is true, a referred payload yields Referred, a converted but not referred payload
            // yields Converted, and neither yields both false.
            if ((isReferred)) // From the rules for the Dashboard. Good=Quality Referred=Referred
            {
                if ((data.Referred && data.Converted)) // If Referred is true and Converted is not false...
                {
                    referred = true;
                    converted = false;
                }
                else
                {
                    if ((data.Referred && data.Converted == false)) // If Referred is true...
                    {
                        referred = true;
                        converted = false;
                    }
                    else if ((data.Referred == false && data.Converted))
                    {
                        referred = false;
                        converted = true;
                    }
                }
            }

            // Needs both Status and Level to be non-null and non-empty. The single & evaluates
            // both halves, which raises no error here because each half only compares references
            // and strings.
            if ((data.Status != "") && ((data.Status == null) == false) & ((data.Level != "") && ((data.Level == null) == false)))
            {
                // Convert.ToInt32 throws FormatException for non-numeric text, so a malformed
                // Status or Level makes the whole factory fail.
                status = Convert.ToInt32(data.Status);
                level = Convert.ToInt32(data.Level);


                // Status 1 uses the level as it is, e.g. level 42 gives "42". For status 2 to 9
                // the prefix is status minus one, with the level padded to two digits: status 3
                // with level 7 gives "207", and with level 15 gives "215".
                if (status == 1)
                {
                    lvl = level.ToString();
                }
                else if ((status > 1) && (status < 10))
                {
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if (level >= 10)
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                }
                else if (status == 10)
                {
                    // Status 10 encodes the same way with a 9 prefix: level 5 gives "905" and
                    // level 12 gives "912"; level 100 gives "1000".
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if ((level >= 10) && (level != 100))
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                    else if (level == 100)
                    {
                        lvl = "1000";
                    }
                }
            }

            // This overload does not read any device data, so all device flags stay false and
            // Devices is set to the empty string.
            bool devicesPearlLogic = false;
            bool devicesFeelAppRead = false;
            bool devicesFeelAppWrite = false;
            string deviceNameForLogicTooltip = "";

            SysCustomer cust = new SysCustomer();
            // Username and NickName both take the payload's NickName.
            cust.Username = data.NickName;
            cust.NickName = data.NickName;
            cust.UserType = tier;
            cust.FontColor = color;
            cust.Type = tier;
            // int.Parse throws on a null or non-numeric Token or Id, so both must be numeric
            // strings.
            cust.Token = int.Parse(data.Token);
            cust.IsGoodCustomer = good;
            cust.IsReturningCustomer = returning;
            cust.HasCreditsToSpend = hascredit;
            cust.HasNote = hasNote;
            cust.UserId = int.Parse(data.Id);
            cust.Status = data.Status;
            cust.Level = lvl;
            cust.HasRewardBadge = hasReward;
            cust.Referred = referred;
            cust.Converted = converted;
            cust.ShowFeelAppIcon = showFeelApp;
            cust.Devices = deviceNameForLogicTooltip;
            cust.FeelAppBoth = devicesPearlLogic;
            cust.FeelAppWrite = devicesFeelAppWrite;
            cust.FeelAppRead = devicesFeelAppRead;
            return cust;
        }
        /// <summary>
        /// Builds a group-chat customer with the same tier, bit, colour, referral and level rules
        /// as the add-request overload, and also derives device flags from the payload's Devices
        /// string.
        /// </summary>
        public static SysCustomer CreateCustomer(CustomerAddGroupChatRequestPayload data, Boolean hasNote = false, Boolean hasReward = false, Boolean isReferred = false, Boolean showFeelApp = false)
        {
           string tier;
           string color;
           String lvl = "";

            if (data.CustomerType == "7")
                tier = "vip";
            else if (data.CustomerType == "6")
                tier = "premium";
            else if (data.CustomerType == "8")
                tier = "guest";
            else
                tier = "basic";

            var returning = data.Bits[4] == '1';
            var good = data.Bits[6] == '1';
            var hascredit = data.Bits[5] == '1';
            color = "#FF" + data.FontColor;

            Boolean referred = false;
            Boolean converted = false;
            if ((isReferred)) // From the rules for the Dashboard. Good=Quality Referred=Referred
            {
                if ((data.Referred && data.Converted)) // If Referred is true and Converted is not false...
                {
                    referred = true;
                    converted = false;
                }
                else
                {
                    if ((data.Referred && data.Converted == false)) // If Referred is true...
                    {
                        referred = true;
                        converted = false;
                    }
                    else if ((data.Referred == false && data.Converted))
                    {
                        referred = false;
                        converted = true;
                    }
                }
            }
            if ((data.Status != "") && ((data.Status == null) == false) & ((data.Level != "") && ((data.Level == null) == false)))
            {
                var status = Convert.ToInt32(data.Status);
                var level = Convert.ToInt32(data.Level);

                if (status == 1)
                {
                    lvl = level.ToString();
                }
                else if ((status > 1) && (status < 10))
                {
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if (level >= 10)
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                }
                else if (status == 10)
                {
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if (level >= 10)
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                    else if (level == 100)
                    {
                        lvl = "1000";
                    }
                }
            }

            bool devicesPearlLogic;
            bool devicesFeelAppRead;
            bool devicesFeelAppWrite;
            string deviceNameForLogicTooltip; 


            // An empty or null device string clears all flags. A string containing either of the
            // two upper-case markers sets FeelAppBoth. Any other non-empty string sets
            // FeelAppRead. Contains is case-sensitive, so lower-case markers fall into the
            // FeelAppRead branch.
            if (data.Devices == null || data.Devices == "")
            {
                devicesPearlLogic = false;
                devicesFeelAppRead = false;
                devicesFeelAppWrite = false;
            }
            else if (data.Devices.Contains("ONYX") || data.Devices.Contains("PEARL"))
            {
                devicesPearlLogic = true;
                devicesFeelAppRead = false;
                devicesFeelAppWrite = false;
            }
            else
            {
                devicesPearlLogic = false;
                devicesFeelAppRead = true;
                devicesFeelAppWrite = false;
            }


            // Devices keeps the raw payload string, so it can be null when the payload has no
            // devices.
            deviceNameForLogicTooltip = data.Devices;

            SysCustomer cust = new SysCustomer();
            cust.Username = data.NickName;
            cust.NickName = data.NickName;
            cust.UserType = tier;
            cust.FontColor = color;
            cust.Type = tier;
            cust.Token = int.Parse(data.Token);
            cust.IsGoodCustomer = good;
            cust.IsReturningCustomer = returning;
            cust.HasCreditsToSpend = hascredit;
            cust.HasNote = hasNote;
            cust.UserId = int.Parse(data.Id);
            cust.Status = data.Status;
            cust.Level = lvl;
            cust.HasRewardBadge = hasReward;
            cust.Referred = referred;
            cust.Converted = converted;
            cust.ShowFeelAppIcon = showFeelApp;
            cust.Devices = deviceNameForLogicTooltip;
            cust.FeelAppBoth = devicesPearlLogic;
            cust.FeelAppRead = devicesFeelAppRead;
            cust.FeelAppWrite = devicesFeelAppWrite;
            return cust;
        }

        /// <summary>
        /// Builds a customer joining a show. Bit, colour, referral, level and device rules match
        /// the group-chat overload, but the tier is chosen from the font colour instead of a type
        /// code, and UserType is left unset.
        /// </summary>
        public static SysCustomer CreateCustomer(CustomerAddShowRequestPayload data, Boolean hasNote = false, Boolean hasReward = false, Boolean isReferred = false, Boolean showFeelApp = false)
        {
            string tier;
            string color;
            String lvl = "";

            // "FFCC00" gives vip and "FFFFFF" gives premium. Any other colour, including null,
            // gives guest.
            if (data.FontColor == "FFCC00")
                tier = "vip";
            else if (data.FontColor == "FFFFFF")
                tier = "premium";
            else if (data.FontColor == "FFFFFF")
                tier = "basic";
            else
                tier = "guest";

            // The same Bits positions are read as in the other payload overloads, with the same
            // seven-character minimum.
            var returning = data.Bits[4] == '1';
            var good = data.Bits[6] == '1';
            var hascredit = data.Bits[5] == '1';
            color = "#FF" + data.FontColor;

            Boolean referred = false;
            Boolean converted = false;
            if ((isReferred)) // From the rules for the Dashboard. Good=Quality Referred=Referred
            {
                if ((data.Referred && data.Converted)) // If Referred is true and Converted is not false...
                {
                    referred = true;
                    converted = false;
                }
                else
                {
                    if ((data.Referred && (data.Converted == false))) // If Referred is true...
                    {
                        referred = true;
                        converted = false;
                    }
                    else if ((data.Referred == false && data.Converted))
                    {
                        referred = false;
                        converted = true;
                    }
                }
            }
            if ((data.Status != "") && ((data.Status == null) == false) & ((data.Level != "") && ((data.Level == null) == false)))
            {
                var status = Convert.ToInt32(data.Status);
                var level = Convert.ToInt32(data.Level);

                if (status == 1)
                {
                    lvl = level.ToString();
                }
                else if ((status > 1) && (status < 10))
                {
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if (level >= 10)
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                }
                else if (status == 10)
                {
                    status = status - 1;
                    if (level < 10)
                    {
                        lvl = status.ToString() + "0" + level.ToString();
                    }
                    else if (level >= 10)
                    {
                        lvl = status.ToString() + level.ToString();
                    }
                    else if (level == 100)
                    {
                        lvl = "1000";
                    }
                }
            }
            bool devicesPearlLogic;
            bool devicesFeelAppRead;
            bool devicesFeelAppWrite;
            string deviceNameForLogicTooltip;
            if (data.Devices == null || data.Devices == "")
            {
                devicesPearlLogic = false;
                devicesFeelAppRead = false;
                devicesFeelAppWrite = false;
            }
            else if (data.Devices.Contains("ONYX") || data.Devices.Contains("PEARL"))
            {
                devicesPearlLogic = true;
                devicesFeelAppRead = false;
                devicesFeelAppWrite = false;
            }
            else
            {
                devicesPearlLogic = false;
                devicesFeelAppRead = true;
                devicesFeelAppWrite = false;
            }
            deviceNameForLogicTooltip = data.Devices;

            
            SysCustomer cust = new SysCustomer();
            // Unlike the other payload overloads, Username takes the payload's Username and not
            // its NickName.
            cust.Username = data.Username;
            cust.NickName = data.NickName;
            cust.Type = tier;
            cust.FontColor = color;
            cust.Token = int.Parse(data.Token);
            cust.IsGoodCustomer = good;
            cust.IsReturningCustomer = returning;
            cust.HasCreditsToSpend = hascredit;
            cust.HasNote = hasNote;
            cust.UserId = int.Parse(data.Id);
            // Starts the entry with no running countdown and no cam-to-cam state; the timer fields
            // only change after creation.
            cust.SecondsRemaining = 0;
            cust.IsInShowTimer = false;
            cust.IsOnCam2Cam = false;
            cust.Status = data.Status;
            cust.Level = lvl;
            cust.HasRewardBadge = hasReward;
            cust.Referred = referred;
            cust.Converted = converted;
            cust.ShowFeelAppIcon = showFeelApp;
            cust.Devices = deviceNameForLogicTooltip;
            cust.FeelAppBoth = devicesPearlLogic;
            cust.FeelAppRead = devicesFeelAppRead;
            cust.FeelAppWrite = devicesFeelAppWrite;
            return cust;
        }

        /// <summary>
        /// Builds a staff entry from plain arguments; it has no tier, level or referral state, and
        /// Token stays 0.
        /// </summary>
        public static SysCustomer CreateMonitor(String username, String nickname, String type, Int32 id)
        {

            String tier;
            String color;

            // Only "Monitor" or "monitor" gives the monitor type with its fixed colour. Every
            // other value, including null, becomes studio with a different fixed colour.
            if (type == "Monitor" || type == "monitor")
            {
                tier = "monitor";
                color = "#FFFF3333";
            }
            else
            {
                tier = "studio";
                color = "#FFA1BFDF";
            }
            SysCustomer cust = new SysCustomer();
            cust.NickName = nickname;
            cust.Username = username;
            cust.Type = tier;
            cust.UserId = id;
            cust.FontColor = color;
            return cust;
        }

        /// <summary>
        /// Builds a staff entry from a payload. The type is monitor only when NickName is exactly
        /// "Monitor" (case-sensitive); any other nickname becomes studio.
        /// </summary>
        public static SysCustomer CreateMonitor(MonitorAddRequestPayload data, Boolean hasReward = false)
        {

            String tier;
            String color;

            if (data.NickName == "Monitor")
                tier = "monitor";
            else
                tier = "studio";

            // The colour comes from the payload with an opaque "FF" prefix, as in the customer
            // overloads, rather than from the fixed colours of the argument-based overload.
            color = "#FF" + data.FontColor;
            SysCustomer cust = new SysCustomer();
            cust.NickName = data.NickName;
            cust.Username = data.NickName;
            cust.FontColor = color;
            cust.Type = tier;
            cust.Token = int.Parse(data.Token);
            cust.UserId = int.Parse(data.Id);
            cust.HasRewardBadge = hasReward;
            return cust;
        }

        /// <summary>
        /// Reads two-character hex pairs at offsets 1, 3 and 5, so the input must have one leading
        /// character such as '#' followed by at least six hex digits; shorter input makes Substring
        /// throw. WPF's Color.ToString returns "#AARRGGBB", so "#1A2B3C" gives "#FF1A2B3C".
        /// </summary>
        private static string HexToColor(string color)
        {
            var r = (byte)Convert.ToInt32(color.Substring(1, 2), 16);
            var g = (byte)Convert.ToInt32(color.Substring(3, 2), 16);
            var b = (byte)Convert.ToInt32(color.Substring(5, 2), 16);

            return Color.FromRgb(r, g, b).ToString();
        }

        /// <summary>
        /// Maps a type name to a colour string: vip to a hex value, premium and basic to White,
        /// monitor to Red, studio to LightBlue, and any other name to Gray.
        /// </summary>
        private static string GetColorFromType(string type)
        {
            if (type == "vip")
                return "#FFCC00";

            else if (type == "premium")
                return "White";
            else if (type == "basic")
                return "White";
            else if (type == "monitor")
                return "Red";
            else if (type == "studio")
                return "LightBlue";
            else
                return "Gray";
        }

        /// <summary>
        /// Advances the in-show countdown by one step and refreshes the three bound values that
        /// depend on timer state. A caller must call it once per elapsed second for the countdown
        /// to track time.
        /// </summary>
        public void UpdateTimeleft()
        {
            // The decrement has no lower bound, so a call at zero leaves SecondsRemaining at -1.
            this.SecondsRemaining -= 1;
            // These calls are needed because SecondsRemaining, IsInShowTimer and IsOnCam2Cam do
            // not notify on set. Without them the bound countdown text and both visibilities would
            // keep the values read when the row was first displayed.
            this.NotifyPropertyChanged("InShowTimeLeft");
            this.NotifyPropertyChanged("InShowTimerVisible");
            this.NotifyPropertyChanged("Cam2CamButtonVisible");
        }
    }
}
