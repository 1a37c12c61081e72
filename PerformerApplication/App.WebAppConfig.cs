/*
 * Fetches the performer's application configuration as XML from a web service and fills a
 * WebAppConfig with it. The request URL carries the model id, the application tag and version, and
 * the performer's web-service key. Every field first gets a built-in default. The element named
 * after ChatUtil.AppTag under the configurations root then overrides only the values it supplies:
 * scalar flags and numbers, plus lists of clip types, group packages, countdowns, offer steps,
 * font associations and video quality levels. Any exception stops parsing, is logged and makes the
 * result false, while config keeps its defaults and whatever was already parsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Common.Chat;
using Common.Util;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns true when the fetch and parse finish without an exception. This includes a reply
        /// that lacks the configurations or tag element, in which case config holds only defaults.
        /// Returns false after any caught exception, and config is still fully assigned because
        /// every default is set before the try block.
        /// </summary>
        public Boolean GetWebAppConfigInfo(Int32 modelId, out WebAppConfig config)
        {

            // Stays true unless a catch block runs; a missing element or attribute is never
            // treated as a failure.
            Boolean success = true;
            // The tag is used twice: as the app_type query value and as the name of the child
            // element looked up under configurations. The reply must therefore contain an element
            // named exactly as this tag.
            String tag = ChatUtil.AppTag;
            // ApplicationConfiguration is followed directly by model_id=, so it must already end
            // with the character that opens the query. For model id 42 the query continues
            // model_id=42&app_type=… and so on. This runs outside the try block, so a null
            // performer throws to the caller instead of returning false.
            String webDestination = WebServices.ApplicationConfiguration +
                "model_id=" + modelId +
                "&app_type=" + tag +
                "&app_version=" + ChatUtil.AppVersion +
                "&key=" + performer.WebserviceKey;
            // Records the full request URL before the request is made.
            ErrorManager.LogError(5, "WEBSERVICES GetWebAppConfigInfo()\n" + webDestination);

            // set defaults

            config.fpsLow = 10;
            // Defaults are assigned before the try block for two reasons. Config, an out
            // parameter, is then fully assigned on every return path. And anything the server
            // omits keeps the value set here.
            config.fpsHigh = 15;
            config.imageQualityLow = 60;
            config.imageQualityHigh = 95;
            // Every permission defaults to false, so a feature stays off unless the permissions
            // element turns it on. allowSorenson below is the only flag that defaults to true.
            config.permissionBan = false;
            config.permissionEject = false;
            config.permissionSilence = false;
            config.permissionFakeShow = false;
            config.permissionPartyChat = false;
            config.permissionBlockChat = false;
            config.permissionBlockBasicChat = false;
            config.permissionBlockVideo = false;
            config.permissionGroupChat = false;
            config.permissionDeviceTest = false;
            config.permissionReduceGroupGoal = false;
            config.permissionClearChat = false;
            config.permissionAllowOffers = false;
            config.permissionPerformerWhisper = false;
            config.permissionVideoExternal = false;
            config.permissionAllowWhisper = false;
            config.permissionAllowInteractive = false;
            config.flashUrl = "http://www.adobe.com/software/flash/about/";
            config.allowHD = false;
            config.allowLoginTypeSwitch = false;
            config.allowSorenson = true;
            config.askForEmail = false;
            // Pledge bounds default to 10 and 100 with 50 preselected. group_chat_params replaces
            // them one by one, and no ordering between the three is enforced here.
            config.groupChatMinPledge = 10;
            config.groupChatMaxPledge = 100;
            config.groupChatDefaultPledge = 50;
            config.autoChooseWidescreen = false;
            // pingSleepInterval and pingTimeout are in milliseconds and pingFailureInterval is in
            // seconds, as the trailing comments show. The ping element below is read in the same
            // units.
            config.pingSleepInterval = 5000; //  5 seconds
            config.pingFailureInterval = 180; // 3 minutes
            config.pingTimeout = 1500; // 1.5 seconds
            config.reportSendErrors = false;
            // The default chat page address is built from the domain helper. An html_chat_url
            // element replaces it with its lowercased text.
            config.htmlChatUrl = ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/pa-html-chat.html";
            config.htmlChatDefault = false;
            // Each list starts empty rather than null, so callers can iterate it even when the
            // server sends no matching elements or the request fails.
            config.groupPackages = new System.Collections.ArrayList();
            config.videoQualityLevels = new System.Collections.ArrayList();
            config.countdownOptions = new System.Collections.ArrayList();
            config.negotiatedCpms = new System.Collections.ArrayList();
            config.negotiatedDurations = new System.Collections.ArrayList();
            config.myClipsKey = "";
            config.myClipRecordingTypes = new System.Collections.ArrayList();
            config.fontClassAssociations = new System.Collections.ArrayList();
            // Zero here; the interactive attribute replaces it with a parsed integer, not a
            // true/false flag.
            config.allowedInteractiveDevices = 0;

            config.allowRewards = false;
            config.allowFeelApp = false;
            config.allowReferred = false;
            config.allowTipAnimations = false;
            config.allowTranscode = false;
            config.transcodeServer = "";
            config.allowTipAnimationsNew = false;

            // Zero and the empty string mean nothing was configured. They change only through the
            // restart_broadcast_max_uses and contest_url attributes of permissions.
            config.restartBroadcastMaxUses = 0;
            config.contestUrl = "";

            // Everything from the request onward sits in one try block. The first value that fails
            // to parse stops all later parsing, and fields handled further down keep their
            // defaults.
            try
            {
                // load file from web
                System.Xml.XmlNode node = WebServices.GetXmlDoc(webDestination).SelectSingleNode("configurations");
                // A reply without a configurations root skips every override and still returns
                // true with pure defaults.
                if (node != null)
                {
                    // The same holds when the root has no child named by the tag.
                    System.Xml.XmlNode childNode = node.SelectSingleNode(tag);
                    if (childNode != null)
                    {
                        // frame_rate and image_quality go through Conversion.StrToInt. Most
                        // numeric values elsewhere use Int32.Parse or float.Parse, which throw
                        // FormatException on non-numeric text.
                        System.Xml.XmlNode n = childNode.SelectSingleNode("frame_rate");
                        if (n != null)
                        {
                            if (n.Attributes["lower_cutoff"] != null)
                                config.fpsLow = Conversion.StrToInt(n.Attributes["lower_cutoff"].Value);
                            if (n.Attributes["higher_cutoff"] != null)
                                config.fpsHigh = Conversion.StrToInt(n.Attributes["higher_cutoff"].Value);

                        }

                        n = childNode.SelectSingleNode("image_quality");
                        if (n != null)
                        {
                            if (n.Attributes["lower_cutoff"] != null)
                                config.imageQualityLow = Conversion.StrToInt(n.Attributes["lower_cutoff"].Value);
                            if (n.Attributes["higher_cutoff"] != null)
                                config.imageQualityHigh = Conversion.StrToInt(n.Attributes["higher_cutoff"].Value);

                        }

                        // Boolean attributes in permissions are true only when the lowercased
                        // value equals "true". "True" and "TRUE" enable a flag, while "1", "yes"
                        // or an empty value disable it, even when the default was already false.
                        n = childNode.SelectSingleNode("permissions");
                        if (n != null)
                        {
                            if (n.Attributes["ban"] != null)
                                config.permissionBan = n.Attributes["ban"].Value.ToLower() == "true";

                            if (n.Attributes["eject"] != null)
                                config.permissionEject = n.Attributes["eject"].Value.ToLower() == "true";

                            if (n.Attributes["silence"] != null)
                                config.permissionSilence = n.Attributes["silence"].Value.ToLower() == "true";

                            if (n.Attributes["fake_show"] != null)
                                config.permissionFakeShow = n.Attributes["fake_show"].Value.ToLower() == "true";

                            if (n.Attributes["party_chat"] != null)
                                config.permissionPartyChat = n.Attributes["party_chat"].Value.ToLower() == "true";


                            if (n.Attributes["block_video"] != null)
                                config.permissionBlockVideo = n.Attributes["block_video"].Value.ToLower() == "true";

                            if (n.Attributes["block_chat"] != null)
                                config.permissionBlockChat = n.Attributes["block_chat"].Value.ToLower() == "true";

                            if (n.Attributes["block_basic_chat"] != null)
                                config.permissionBlockBasicChat = n.Attributes["block_basic_chat"].Value.ToLower() == "true";

                            if (n.Attributes["group_chat"] != null)
                                config.permissionGroupChat = n.Attributes["group_chat"].Value.ToLower() == "true";

                            if (n.Attributes["reduce_group_goal"] != null)
                                config.permissionReduceGroupGoal = n.Attributes["reduce_group_goal"].Value.ToLower() == "true";


                            // allow_sorenson sits in permissions but sets a flag that defaults to
                            // true, so only an explicit value other than "true" turns it off.
                            if (n.Attributes["allow_sorenson"] != null)
                                config.allowSorenson = n.Attributes["allow_sorenson"].Value.ToLower().CompareTo("true") == 0;


                            if (n.Attributes["allow_offers"] != null)
                                config.permissionAllowOffers = n.Attributes["allow_offers"].Value.ToLower().CompareTo("true") == 0;

                            if (n.Attributes["allow_clear_chat"] != null)
                                config.permissionClearChat = n.Attributes["allow_clear_chat"].Value.ToLower().CompareTo("true") == 0;

                            if (n.Attributes["allow_performer_whispers"] != null)
                                config.permissionPerformerWhisper = n.Attributes["allow_performer_whispers"].Value.ToLower().CompareTo("true") == 0;

                            // interactive is parsed as an integer into allowedInteractiveDevices.
                            // A value such as "true" throws FormatException and ends all further
                            // parsing.
                            if (n.Attributes["interactive"] != null)
                                config.allowedInteractiveDevices = Int32.Parse(n.Attributes["interactive"].Value.ToLower());

                            if (n.Attributes["video_external"] != null)
                                config.permissionVideoExternal = n.Attributes["video_external"].Value.ToLower().CompareTo("true") == 0;

                            if (n.Attributes["allow_rewards"] != null)
                                config.allowRewards = n.Attributes["allow_rewards"].Value.ToLower() == "true";

                            if (n.Attributes["allow_feelme"] != null)
                                config.allowFeelApp = n.Attributes["allow_feelme"].Value.ToLower() == "true";

                            if (n.Attributes["allow_referred"] != null)
                                config.allowReferred = n.Attributes["allow_referred"].Value.ToLower() == "true";

                            if (n.Attributes["allow_tip_animations"] != null)
                                config.allowTipAnimations = n.Attributes["allow_tip_animations"].Value.ToLower() == "true";
                            
                            if (n.Attributes["allow_transcode"] != null)
                                config.allowTranscode = n.Attributes["allow_transcode"].Value.ToLower() == "true";
                            
                            if (n.Attributes["allow_tip_animations_v5"] != null)
                                config.allowTipAnimationsNew = n.Attributes["allow_tip_animations_v5"].Value.ToLower() == "true";

                            // Parsed with Int32.Parse; a non-numeric value raises FormatException,
                            // and every element after permissions keeps its default.
                            if (n.Attributes["restart_broadcast_max_uses"] != null)
                                config.restartBroadcastMaxUses = Int32.Parse(n.Attributes["restart_broadcast_max_uses"].Value.ToLower());
                            
                            if (n.Attributes["contest_url"] != null)
                                config.contestUrl = n.Attributes["contest_url"].Value.ToLower();
                        }

                        // Only the url attribute of flash is read; a flash element without it
                        // leaves the default address.
                        n = childNode.SelectSingleNode("flash");
                        if (n != null && n.Attributes["url"] != null)
                            config.flashUrl = n.Attributes["url"].Value;

                        // These flags come from element text rather than attributes. An allow_hd
                        // element whose text is true sets allowHD, and any other text clears it.
                        n = childNode.SelectSingleNode("allow_hd");
                        if (n != null)
                            config.allowHD = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("device_test");
                        if (n != null)
                            config.permissionDeviceTest = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("allow_login_type_switch");
                        if (n != null)
                            config.allowLoginTypeSwitch = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("ask_for_email");
                        if (n != null)
                            config.askForEmail = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("auto_choose_widescreen");
                        if (n != null)
                            config.autoChooseWidescreen = n.InnerText.ToLower().CompareTo("true") == 0;

                        // All three ping attributes go through Int32.Parse, and each missing one
                        // keeps its default.
                        n = childNode.SelectSingleNode("ping");
                        if (n != null)
                        {
                            // interval_sec is scaled by App.MS_TO_SHOW_INFO before it is stored,
                            // whereas failure_duration_sec and timeout_millis are stored as given.
                            if (n.Attributes["interval_sec"] != null)
                                config.pingSleepInterval = Int32.Parse(n.Attributes["interval_sec"].Value.ToLower()) * Performer_Application_v5.x.App.MS_TO_SHOW_INFO;
                            if (n.Attributes["failure_duration_sec"] != null)
                                config.pingFailureInterval = Int32.Parse(n.Attributes["failure_duration_sec"].Value.ToLower());
                            if (n.Attributes["timeout_millis"] != null)
                                config.pingTimeout = Int32.Parse(n.Attributes["timeout_millis"].Value.ToLower());
                        }
                        n = childNode.SelectSingleNode("report_send_errors");
                        if (n != null)
                            config.reportSendErrors = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("html_chat_default");
                        if (n != null)
                            config.htmlChatDefault = n.InnerText.ToLower() == "true";

                        n = childNode.SelectSingleNode("html_chat_url");
                        if (n != null)
                            config.htmlChatUrl = n.InnerText.ToLower();

                        n = childNode.SelectSingleNode("transcode_server");
                        if (n != null)
                            config.transcodeServer = n.InnerText.ToLower();

                        // myclips supplies a key, kept in its original case, and a list of clip
                        // types.
                        n = childNode.SelectSingleNode("myclips");
                        if (n != null)
                        {
                            if (n.Attributes["key"] != null)
                                config.myClipsKey = n.Attributes["key"].Value;

                            // Each myclip child becomes one MyClipVideoType in document order;
                            // with no children the list stays empty.
                            XmlNodeList mclist = n.SelectNodes("myclip");
                            foreach (XmlNode mc in mclist)
                            {
                                // video is a struct local assigned field by field, so each field
                                // needs a value before the struct can be added. Any field added to
                                // MyClipVideoType also needs a default here.
                                MyClipVideoType video;
                                video.identifier = "default";
                                video.title = "default";
                                video.description = "";
                                // Durations default to 20 and 60 when min_duration or max_duration
                                // is absent, and nothing here keeps min below max.
                                video.minDuration = 20;
                                video.maxDuration = 60;

                                if (mc.Attributes["identifier"] != null)
                                    video.identifier = mc.Attributes["identifier"].Value;

                                if (mc.Attributes["title"] != null)
                                    video.title = mc.Attributes["title"].Value;

                                if (mc.Attributes["description"] != null)
                                    video.description = mc.Attributes["description"].Value;

                                if (mc.Attributes["min_duration"] != null)
                                    video.minDuration = Int32.Parse(mc.Attributes["min_duration"].Value.ToLower());

                                if (mc.Attributes["max_duration"] != null)
                                    video.maxDuration = Int32.Parse(mc.Attributes["max_duration"].Value.ToLower());

                                // Add boxes a copy of the struct into the ArrayList, so callers
                                // read entries back by casting to MyClipVideoType.
                                config.myClipRecordingTypes.Add(video);
                            }
                        }

                        // group_package entries fill groupPackages, and countdown entries under
                        // group_chat_params fill countdownOptions with the same GroupChatDuration
                        // struct. The length attribute is named show_duration here and duration
                        // there.
                        n = childNode.SelectSingleNode("group_chat_packages");
                        if (n != null)
                        {
                            XmlNodeList list = n.SelectNodes("group_package");
                            foreach (XmlNode p in list)
                            {
                                // All fields start at zero or false, so an entry with missing
                                // attributes is still added. For example, one with only
                                // show_duration 600 becomes 600 seconds, 0 credits and not
                                // default.
                                GroupChatDuration duration;

                                duration.durationSeconds = 0;
                                duration.minimumCredits = 0;
                                duration.isDefault = false;

                                if (p.Attributes["show_duration"] != null)
                                    duration.durationSeconds = Int32.Parse(p.Attributes["show_duration"].Value.ToLower());

                                if (p.Attributes["minimum_goal"] != null)
                                    duration.minimumCredits = Int32.Parse(p.Attributes["minimum_goal"].Value.ToLower());

                                // Several entries may carry is_default true. All are added as
                                // given, and nothing here picks one of them.
                                if (p.Attributes["is_default"] != null)
                                    duration.isDefault = p.Attributes["is_default"].Value.ToLower().CompareTo("true") == 0;

                                config.groupPackages.Add(duration);
                            }
                        }

                        // The pledge attributes replace the defaults individually; the countdown
                        // children are then parsed like group packages.
                        n = childNode.SelectSingleNode("group_chat_params");
                        if (n != null)
                        {
                            if (n.Attributes["min_pledge"] != null)
                                config.groupChatMinPledge = Int32.Parse(n.Attributes["min_pledge"].Value.ToLower());

                            if (n.Attributes["max_pledge"] != null)
                                config.groupChatMaxPledge = Int32.Parse(n.Attributes["max_pledge"].Value.ToLower());

                            if (n.Attributes["default_pledge"] != null)
                                config.groupChatDefaultPledge = Int32.Parse(n.Attributes["default_pledge"].Value.ToLower());

                            XmlNodeList list = n.SelectNodes("countdown");
                            foreach (XmlNode p in list)
                            {
                                GroupChatDuration duration;

                                duration.durationSeconds = 0;
                                duration.isDefault = false;
                                duration.minimumCredits = 0;

                                if (p.Attributes["duration"] != null)
                                    duration.durationSeconds = Int32.Parse(p.Attributes["duration"].Value.ToLower());

                                if (p.Attributes["minimum_goal"] != null)
                                    duration.minimumCredits = Int32.Parse(p.Attributes["minimum_goal"].Value.ToLower());

                                if (p.Attributes["is_default"] != null)
                                    duration.isDefault = p.Attributes["is_default"].Value.ToLower().CompareTo("true") == 0;

                                config.countdownOptions.Add(duration);
                            }
                        }

                        // offers gives two ranges as min, max and inc, and each range is expanded
                        // here into an explicit list of boxed Int32 values.
                        n = childNode.SelectSingleNode("offers");
                        if (n != null)
                        {

                            System.Xml.XmlNode n1 = n.SelectSingleNode("cpm");
                            if (n1 != null)
                            {
                                // A missing attribute counts as zero, and a zero inc produces an
                                // empty list.
                                Int32 cpm_min = 0;
                                Int32 cpm_max = 0;
                                Int32 cpm_inc = 0;

                                if (n1.Attributes["min"] != null) cpm_min = Int32.Parse(n1.Attributes["min"].Value.ToLower());
                                if (n1.Attributes["max"] != null) cpm_max = Int32.Parse(n1.Attributes["max"].Value.ToLower());
                                if (n1.Attributes["inc"] != null) cpm_inc = Int32.Parse(n1.Attributes["inc"].Value.ToLower());

                                // The cpm range includes its maximum: min 10, max 30 and inc 10
                                // give 10, 20, 30. The inc > 0 test keeps a zero or negative step
                                // from looping forever, and a min above max gives nothing.
                                for (Int32 i = cpm_min; cpm_inc > 0 && i <= cpm_max; i += cpm_inc)
                                {
                                    config.negotiatedCpms.Add(i);
                                }
                            }

                            n1 = n.SelectSingleNode("duration");
                            if (n1 != null)
                            {
                                Int32 duration_min = 0;
                                Int32 duration_max = 0;
                                Int32 duration_inc = 0;

                                if (n1.Attributes["min"] != null) duration_min = Int32.Parse(n1.Attributes["min"].Value.ToLower());
                                if (n1.Attributes["max"] != null) duration_max = Int32.Parse(n1.Attributes["max"].Value.ToLower());
                                if (n1.Attributes["inc"] != null) duration_inc = Int32.Parse(n1.Attributes["inc"].Value.ToLower());

                                // The duration range includes its maximum, as the cpm range does:
                                // min 60, max 300 and inc 60 give 60, 120, 180, 240, 300.
                                for (Int32 i = duration_min; duration_inc > 0 && i <= duration_max; i += duration_inc)
                                {
                                    config.negotiatedDurations.Add(i);
                                }
                            }
                        }

                        // Each font_class child pairs its text attribute with its assoc attribute,
                        // and the pair is stored as a boxed KeyValuePair<string, string>.
                        n = childNode.SelectSingleNode("font_class_associations");
                        if (n != null)
                        {
                            XmlNodeList list = n.SelectNodes("font_class");
                            foreach (XmlNode p in list)
                            {
                                string text = "";
                                string cssId = "";

                                // InnerText of an attribute node returns the attribute's value.
                                if (p.Attributes["text"] != null)
                                    text = p.Attributes["text"].InnerText;

                                if (p.Attributes["assoc"] != null)
                                    cssId = p.Attributes["assoc"].InnerText;

                                // Pairs with a missing or empty value are dropped. Duplicates are
                                // kept in order, so the same text can appear more than once.
                                if (text != "" && cssId != "")
                                    config.fontClassAssociations.Add(new KeyValuePair<string, string>(text, cssId));

                            }
                        }


                        // Each quality_level child of video becomes one VideoQualityLevel, kept in
                        // document order.
                        n = childNode.SelectSingleNode("video");
                        if (n != null)
                        {
                            XmlNodeList list = n.SelectNodes("quality_level");
                            // p is declared once and reused across passes. Every field is reset at
                            // the top of each pass, so a level never inherits values from the
                            // previous one. Add stores a boxed copy, so later changes to p do not
                            // touch earlier entries.
                            VideoQualityLevel p;
                            foreach (XmlNode xmlP in list)
                            {
                                // set defaults
                                p.title = "default";
                                // Every field must be assigned before p is used, so a field added
                                // to VideoQualityLevel needs a default in this block.
                                p.profile = "main";
                                p.level = "3.1";
                                p.gopSize = 2;
                                p.keyIntMin = 2;
                                p.bFrameMult = 0.5f;
                                p.bFrameAdd = 1;
                                p.scThreshold = 0;
                                p.maxRate = 1;
                                p.subme = 1;
                                p.refs = 3;
                                p.loopFilter = true;
                                p.rcBufferSize = 1;
                                p.meMethod = "";
                                p.preset = "superfast";
                                p.tune = "zerolatency";
                                p.weightp = "none";
                                p.partitions = "";
                                p.deblock = "";
                                p.eventName = "hls-live2";
                                p.weightb = "";
                                p.threads = "";
                                p.mbTree = "1";
                                p.rcLookahead = "10";
                                p.sliceMaxSize = "";
                                p.aqMode = "";
                                p.aqStrength = "";
                                p.directPred = "";

                                p.fpsHigh = 20;
                                p.fpsMed = 15;
                                p.fpsLow = 15;

                                // The six flags below default to false, except closedGOP, which
                                // defaults to true.
                                p.newCallback = false;
                                p.frameBased = false;
                                p.slicedThreads = false;
                                p.intraRefresh = false;
                                p.cabac = false;
                                p.closedGOP = true;

                                // String attributes are copied with their original case, while
                                // numeric ones are lowercased first, which leaves digits
                                // unchanged.
                                if (xmlP.Attributes["title"] != null)
                                    p.title = xmlP.Attributes["title"].Value;
                                if (xmlP.Attributes["profile"] != null)
                                    p.profile = xmlP.Attributes["profile"].Value;
                                if (xmlP.Attributes["level"] != null)
                                    p.level = xmlP.Attributes["level"].Value;
                                // gop_size, key_int_min, b_frames_mult, max_rate and
                                // rc_buffer_size go through float.Parse, and the rest through
                                // Int32.Parse. So "2.5" is accepted for gop_size but throws
                                // FormatException for refs.
                                if (xmlP.Attributes["gop_size"] != null)
                                    p.gopSize = float.Parse(xmlP.Attributes["gop_size"].Value.ToLower());
                                if (xmlP.Attributes["key_int_min"] != null)
                                    p.keyIntMin = float.Parse(xmlP.Attributes["key_int_min"].Value.ToLower());
                                if (xmlP.Attributes["b_frames_mult"] != null)
                                    p.bFrameMult = float.Parse(xmlP.Attributes["b_frames_mult"].Value.ToLower());
                                if (xmlP.Attributes["b_frames_add"] != null)
                                    p.bFrameAdd = Int32.Parse(xmlP.Attributes["b_frames_add"].Value.ToLower());
                                if (xmlP.Attributes["sc_threshold"] != null)
                                    p.scThreshold = Int32.Parse(xmlP.Attributes["sc_threshold"].Value.ToLower());
                                if (xmlP.Attributes["max_rate"] != null)
                                    p.maxRate = float.Parse(xmlP.Attributes["max_rate"].Value.ToLower());
                                if (xmlP.Attributes["subme"] != null)
                                    p.subme = Int32.Parse(xmlP.Attributes["subme"].Value.ToLower());
                                if (xmlP.Attributes["refs"] != null)
                                    p.refs = Int32.Parse(xmlP.Attributes["refs"].Value.ToLower());
                                // Flag attributes use 1 for on: a value that parses to 1 sets
                                // true, and 0 or 2 set false. "true" throws FormatException
                                // because it is not an integer.
                                if (xmlP.Attributes["loop_filter"] != null)
                                    p.loopFilter = Int32.Parse(xmlP.Attributes["loop_filter"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["rc_buffer_size"] != null)
                                    p.rcBufferSize = float.Parse(xmlP.Attributes["rc_buffer_size"].Value.ToLower());
                                if (xmlP.Attributes["me_method"] != null)
                                    p.meMethod = xmlP.Attributes["me_method"].Value;
                                if (xmlP.Attributes["preset"] != null)
                                    p.preset = xmlP.Attributes["preset"].Value;
                                if (xmlP.Attributes["tune"] != null)
                                    p.tune = xmlP.Attributes["tune"].Value;
                                if (xmlP.Attributes["weightp"] != null)
                                    p.weightp = xmlP.Attributes["weightp"].Value;
                                if (xmlP.Attributes["partitions"] != null)
                                    p.partitions = xmlP.Attributes["partitions"].Value;
                                if (xmlP.Attributes["deblock"] != null)
                                    p.deblock = xmlP.Attributes["deblock"].Value;
                                if (xmlP.Attributes["event"] != null)
                                    p.eventName = xmlP.Attributes["event"].Value;
                                if (xmlP.Attributes["weightb"] != null)
                                    p.weightb = xmlP.Attributes["weightb"].Value;
                                if (xmlP.Attributes["threads"] != null)
                                    p.threads = xmlP.Attributes["threads"].Value;
                                if (xmlP.Attributes["mb_tree"] != null)
                                    p.mbTree = xmlP.Attributes["mb_tree"].Value;
                                if (xmlP.Attributes["rc_lookahead"] != null)
                                    p.rcLookahead = xmlP.Attributes["rc_lookahead"].Value;
                                if (xmlP.Attributes["slice_max_size"] != null)
                                    p.sliceMaxSize = xmlP.Attributes["slice_max_size"].Value;
                                if (xmlP.Attributes["aq_mode"] != null)
                                    p.aqMode = xmlP.Attributes["aq_mode"].Value;
                                if (xmlP.Attributes["aq_strength"] != null)
                                    p.aqStrength = xmlP.Attributes["aq_strength"].Value;
                                if (xmlP.Attributes["direct_pred"] != null)
                                    p.directPred = xmlP.Attributes["direct_pred"].Value;

                                // The auto_fps attributes fill fpsHigh, fpsMed and fpsLow. They
                                // are parsed without lowercasing, which makes no difference for
                                // integers.
                                if (xmlP.Attributes["auto_fps_high"] != null)
                                    p.fpsHigh = Int32.Parse(xmlP.Attributes["auto_fps_high"].Value);
                                if (xmlP.Attributes["auto_fps_med"] != null)
                                    p.fpsMed = Int32.Parse(xmlP.Attributes["auto_fps_med"].Value);
                                if (xmlP.Attributes["auto_fps_low"] != null)
                                    p.fpsLow = Int32.Parse(xmlP.Attributes["auto_fps_low"].Value);

                                if (xmlP.Attributes["new_callback"] != null)
                                    p.newCallback = Int32.Parse(xmlP.Attributes["new_callback"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["frame_based"] != null)
                                    p.frameBased = Int32.Parse(xmlP.Attributes["frame_based"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["sliced_threads"] != null)
                                    p.slicedThreads = Int32.Parse(xmlP.Attributes["sliced_threads"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["intra_refresh"] != null)
                                    p.intraRefresh = Int32.Parse(xmlP.Attributes["intra_refresh"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["cabac"] != null)
                                    p.cabac = Int32.Parse(xmlP.Attributes["cabac"].Value.ToLower()) == 1 ? true : false;
                                if (xmlP.Attributes["closed_gop"] != null)
                                    p.closedGOP = Int32.Parse(xmlP.Attributes["closed_gop"].Value.ToLower()) == 1 ? true : false;

                                // A level is appended only after all its attributes parse. An
                                // attribute that fails to parse throws before this call, so that
                                // level and every later one are missing from the list.
                                config.videoQualityLevels.Add(p);
                            }
                        }
                    }
                }
            }
            catch (FormatException ex)
            {
                // FormatException comes from Int32.Parse or float.Parse on non-numeric text and is
                // logged with its own prefix. Config keeps every value assigned before the throw.
                success = false;
                ErrorManager.LogError(1, "GetWebAppConfigInfo() FormatException: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, including one raised while fetching or loading the XML, is
                // logged at the same level and also yields false.
                success = false;
                ErrorManager.LogError(1, "GetWebAppConfigInfo() Exception: " + ex.Message);
            }
            // False only when one of the catch blocks ran.
            return success;
        }


    }
}
