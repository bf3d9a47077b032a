/*
 * Describes one way of presenting a message: its type, template, toast XML, texts, two buttons and
 * translated resources, plus the inclusive target range that Message matches against the device's
 * 0–100 variant value. Deserialize reads each field from a JSON token with defaults and builds the
 * translation lists by hand; any failure yields a blank variant instead of an exception. Copy and
 * Deserialize both return fresh instances with rebuilt resource lists.
 */
using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.PluginUtilities;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class VisualVariant
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Raw bounds as given in the digest; Message clamps them into 0–100 and lowers min to max
        /// when they cross before matching, so out-of-range values still select something.
        /// </summary>
        [JsonProperty("targetRangeMin")]
        public int TargetRangeMin { get; set; }
        [JsonProperty("targetRangeMax")]
        public int TargetRangeMax { get; set; }
        [JsonProperty("appendTrackingParams")]
        public bool AppendTrackingParams { get; set; }
        [JsonProperty("notifyWithMqtt")]
        public bool NotifyWithMqtt { get; set; }
        [JsonProperty("expiration")]
        public string Expiration { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("templateName")]
        public string TemplateName { get; set; }

        [JsonProperty("windowsToastXml")]
        public string WindowsToastXml { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("button1Text")]
        public string Button1Text { get; set; }

        [JsonProperty("button1Action")]
        public string Button1Action { get; set; }

        [JsonProperty("button2Text")]
        public string Button2Text { get; set; }

        [JsonProperty("button2Action")]
        public string Button2Action { get; set; }

        [JsonProperty("resources")]
        public List<TranslationResource> Resources { get; set; }



        /// <summary>
        /// Strings start empty rather than null, and Resources starts as an empty list, so Copy's
        /// Select on Resources works on a new instance.
        /// </summary>
        public VisualVariant()
        {
            Id = Guid.Empty;
            Name = "";
            TargetRangeMin = 0;
            TargetRangeMax = 0;
            AppendTrackingParams = false;
            NotifyWithMqtt = false;
            Expiration = "";
            Type = "";
            TemplateName = "";
            WindowsToastXml = "";
            Title = "";
            Text = "";
            Button1Text = "";
            Button1Action = "";
            Button2Action = "";
            Button2Text = "";
            Resources = new List<TranslationResource>();
        }

        /// <summary>
        /// Builds a new instance field by field; Resources is rebuilt from TranslationResource.Copy
        /// of each entry.
        /// </summary>
        public VisualVariant Copy()
        {
            return new VisualVariant
            {
                Id = this.Id,
                Name = this.Name,
                TargetRangeMax = TargetRangeMax,
                TargetRangeMin = TargetRangeMin,
                AppendTrackingParams = AppendTrackingParams,
                NotifyWithMqtt = NotifyWithMqtt,
                Expiration = Expiration,
                Type = Type,
                TemplateName = TemplateName,
                WindowsToastXml = WindowsToastXml,
                Title = Title,
                Text = Text,
                Button1Action = Button1Action,
                Button1Text = Button1Text,
                Button2Text = Button2Text,
                Button2Action = Button2Action,
                Resources = Resources.Select(r => r.Copy()).ToList()
            };
        }

        internal static VisualVariant Deserialize(JToken visualVariant)
        {
            var variant = new VisualVariant();
            try
            {
                // The id is required: a missing or malformed value throws and sends the whole
                // variant to the catch.
                variant.Id = Guid.Parse((string)visualVariant["id"]);
                variant.Name = visualVariant.ParseValue<string>("name", string.Empty);
                // A missing range defaults to 0–0, which after clamping matches only a device
                // value of 0.
                variant.TargetRangeMin = visualVariant.ParseValue<int>("targetRangeMin", 0);
                variant.TargetRangeMax = visualVariant.ParseValue<int>("targetRangeMax", 0);
                variant.AppendTrackingParams = visualVariant.ParseValue<bool>("appendTrackingParams", false);
                variant.NotifyWithMqtt = visualVariant.ParseValue<bool>("notifyWithMqtt", false);
                variant.Expiration = visualVariant.ParseValue<string>("expiration", "");
                variant.Type = visualVariant.ParseValue<string>("type", "");
                variant.TemplateName = visualVariant.ParseValue<string>("templateName", "");
                variant.WindowsToastXml = visualVariant.ParseValue<string>("windowsToastXml", "");
                variant.Title = visualVariant.ParseValue<string>("title", "");
                variant.Text = visualVariant.ParseValue<string>("text", "");
                variant.Button1Text = visualVariant.ParseValue<string>("button1Text", "");
                variant.Button1Action = visualVariant.ParseValue<string>("button1Action", "");
                variant.Button2Text = visualVariant.ParseValue<string>("button2Text", "");
                variant.Button2Action = visualVariant.ParseValue<string>("button2Action", "");

                // Parse resources (translations)
                var resources = (JArray)visualVariant["resources"];
                if (resources != null)
                {
                    foreach (var resource in resources)
                    {
                        var translationResource = new TranslationResource();

                        // Parse key
                        translationResource.Key = (string)resource["key"];

                        // Parse values (translations array)
                        var values = (JArray)resource["values"];
                        if (values != null)
                        {
                            foreach (var val in values)
                            {
                                var translation = new Translation();
                                translation.Language = (string)val["lang"];
                                translation.TranslatedValue = (string)val["value"];

                                // Translations keep the JSON array order.
                                translationResource.Values.Add(translation);
                            }
                        }

                        variant.Resources.Add(translationResource);
                    }
                }
            }
            catch (Exception)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, string.Format("Failed to parse visual variant: {0}", visualVariant));
                // The fallback keeps Guid.Empty and range 0–0, and the caller still adds it to the
                // message, so it can match a device value of 0 in Message.GetVisualVariant.
                return new VisualVariant().Copy();
            }

            // Returning a copy means the caller never holds the instance built during parsing.
            return variant.Copy();
        }
    }
}
