/*
 * Records and queries message display history, keyed by message id or category. It returns
 * last-shown times as strings, display counts, per-category timestamp lists and GMA counts. It
 * also answers whether a message is fulfilled or may repeat, and UpdateToastDisplayedCount records
 * a display. MessageHistoryEvaluator calls ShouldRepeatTheMessage before it applies any category
 * display policy.
 */
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.DigestHandler;
using System;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.Providers
{
    internal interface IMessageHistoryProvider
    {
        string GetToastLastShownTime(string messageIdOrCategory);

        int GetToastDisplayCount(string messageIdOrCategory, string category, List<string> gmaIds);

        int GetGmaMessagingHistory(string category, List<string> gmaIds);

        string GetLastShownTime(string category, TimeSpan windowPeriod);

        List<DateTime> GetTimestamps(string messageCategory);

        void UpdateToastDisplayedCount(Message messageDigest, bool onDemand);

        bool IsMessageFulfilled(Message message);

        DateTime GetLastShownToastTime();

        MessageEvaluationResult ShouldRepeatTheMessage(Message message, bool onDemand);
    }
}
