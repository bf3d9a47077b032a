/*
 * Decides which metrics of a DeviceUtilizationEvent are worth sending by comparing each metric's
 * average with the last reported average kept in MetricsBaselineCache. GetEventsApplicableToLog
 * looks up each metric's filter config, reads its baseline through GetAvgForMetricName and asks
 * ShouldReportMetric for a verdict. When a metric is reported, UpdateCache stores its new average
 * so the next event is compared against it. Rejected metrics are removed from the event in place,
 * and the same event object is returned.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using LibreHardwareMonitor.Hardware;
using Evritra.Udc.TelemetrySdk;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization
{
    public class SensitivityAnalyzer
    {
        /// <summary>
        /// Host used only for logging; most calls go through ?. so a null host skips the log line.
        /// </summary>
        private Evritra.PluginUtilities.PluginHostInvokerV1 _pluginHost;
        public SensitivityAnalyzer(Evritra.PluginUtilities.PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }

        /// <summary>
        /// Returns the cached baseline for the full metric name; the caller treats -1 as "no value
        /// reported yet".
        /// </summary>
        public float GetAvgForMetricName(string metricName)
        {
            return MetricsBaselineCache.GetBaseline(metricName);
        }

        /// <summary>
        /// Mutates and returns the passed event; metrics with no entry in filterDict pass through
        /// untouched.
        /// </summary>
        public DeviceUtilizationEvent GetEventsApplicableToLog(DeviceUtilizationEvent itemEvent, Dictionary<string, MetricFilterConfig> filterDict)
        {
            try
            {
                // No filters configured means every metric is kept, including those with a NaN
                // average.
                if (filterDict.Count() == 0)
                {
                    return itemEvent;
                }
                var filtersText = string.Join(", ", filterDict.Select(kvp => $"[{kvp.Key}: MinimumValue={kvp.Value.MinimumValue}, SensitivityPercentage={kvp.Value.SensitivityPercentage}]"));
                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Debug, $"MetricsFilter from config :: {filtersText.ToString()}");
                // Removals are collected and applied after the loop, because removing from
                // itemEvent.Metrics while enumerating it would throw.
                List<UtilizationMetric> metricsToRemove = new List<UtilizationMetric>();
                foreach (var metric in itemEvent.Metrics)
                {
                    try
                    {
                        {
                            // A NaN average is dropped whether or not the metric has a filter.
                            if (float.IsNaN(metric.Avg))
                            {
                                metricsToRemove.Add(metric);
                                continue;
                            }

                            // Name = "Used Space_Aggregated"
                            var metricName = metric.Name;
                            if (string.IsNullOrEmpty(metricName))
                            {
                                continue;
                            }
                            // Config keys use the plain sensor name, so "Used Space_Aggregated" is
                            // looked up as "Used Space". The baseline cache is still keyed by the
                            // full name, so aggregated and per-sensor values keep separate
                            // baselines.
                            var cleanName = metricName.Contains("_Aggregated")
                            ? metricName.Replace("_Aggregated", "").Trim()
                            : metricName;
                            if (filterDict.TryGetValue(cleanName, out var config))
                            {
                                // A null config entry falls back to minimum 0 and sensitivity -1,
                                // which ShouldReportMetric treats as sensitivity disabled.
                                float minValue = config?.MinimumValue ?? 0;
                                float sensitivity = config?.SensitivityPercentage ?? -1f;
                                float lastAvg = GetAvgForMetricName(metricName);
                                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"lastavg for {metricName} :: {lastAvg}");
                                var avg = metric.Avg;
                                if (float.IsNaN(avg))
                                {
                                    continue;
                                }

                                // With no baseline the metric is kept and its value becomes the
                                // first baseline, so a metric's first sample is always reported.
                                if (lastAvg == -1f)
                                {
                                    _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"first value of metric :: {metricName} ");
                                    UpdateCache(metricName, avg);
                                    continue;
                                }

                                bool shouldReport = ShouldReportMetric(avg, minValue, sensitivity, lastAvg);
                                if (shouldReport)
                                {
                                    _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"reporting :: {metricName} with value {avg}");
                                    // The baseline moves only on a report, so small drifts add up
                                    // against the last reported value rather than against the
                                    // previous sample.
                                    UpdateCache(metricName, avg);
                                }
                                else
                                {
                                    metricsToRemove.Add(metric);
                                    _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $" not reporting ::{metricName} with value {avg}");
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one metric is logged and leaves that metric in the event.
                        _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $"Exception  {ex}");
                    }

                }
                itemEvent.Metrics.RemoveAll(m => metricsToRemove.Contains(m));
                return itemEvent;
            }
            catch (System.Exception)
            {
                _pluginHost.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, System.Reflection.MethodBase.GetCurrentMethod().Name + " :: exception ");
                return itemEvent; // in case of any exception returning the whole event
            }
        }

        /// <summary>
        /// Returns whether avg should be sent, given the configured minimum, the percentage
        /// threshold (-1 = disabled) and the last reported average.
        /// </summary>
        private bool ShouldReportMetric(float avg, float minValue, float sensitivity, float lastAvg)
        {
            // Invalid/NaN values -> never report
            if (float.IsNaN(avg) || float.IsInfinity(avg) ||
                float.IsNaN(minValue) || float.IsInfinity(minValue) ||
                float.IsNaN(sensitivity) || float.IsInfinity(sensitivity) ||
                float.IsNaN(lastAvg) || float.IsInfinity(lastAvg))
            {
                return false;
            }

            if (lastAvg == -1f)
            {   
                // A -1 baseline always reports, matching the first-value handling in
                // GetEventsApplicableToLog.
                return true;
            }
            // Disabled sensitivity
            bool sensitivityDisabled = sensitivity == -1f;

            // Calculate percentage change
            bool sensitivityCondition = false;
            if(!sensitivityDisabled && lastAvg != -1f)
            {
                // Relative change in percent; e.g. lastAvg 50, avg 56, sensitivity 10 gives
                // |6/50|*100 = 12 >= 10, so the condition is true. With lastAvg 0 and a nonzero
                // avg the ratio is infinite and passes; with both 0 it is NaN and fails.
                sensitivityCondition = Math.Abs(((avg - lastAvg) / lastAvg) * 100) >= sensitivity;
            }
            // Case 1: Current >= Min
            if (avg >= minValue)
            {
                // Both branches give the same answer: once at or above the minimum, report always
                // when sensitivity is disabled, otherwise only on a large enough change.
                if (lastAvg < minValue)
                {
                    if(sensitivityDisabled)
                    {
                        return true;
                    } 
                    return sensitivityCondition;
                }
                else
                {
                    if (sensitivityDisabled)
                    {
                        return true;
                    }
                    return sensitivityCondition;
                }
            }
            else // Case 2: Current < Min
            {
                //  Case i) Preveious >= Min - always report
                if (lastAvg >= minValue)
                {
                    // Dropping below the minimum from at or above it is reported once, e.g. min
                    // 20, last 25, now 15; later samples that stay below are not.
                    return true;
                }
                //  Case ii) Previous < Min - never report
                
                return false;
            }
        }

        /// <summary>
        /// Reads the whole baseline dictionary, inserts or overwrites one entry and writes the
        /// dictionary back; if the cache returns null, nothing is stored.
        /// </summary>
        public void UpdateCache(string metricName, float avg)
        {
            var cache = MetricsBaselineCache.GetUpdatedMetricValues();
            if(cache != null)
            {
                if (cache.ContainsKey(metricName))
                {
                    cache[metricName] = avg;
                }
                else
                {
                    cache.Add(metricName, avg);
                }
                MetricsBaselineCache.SetUpdatedMetricValues(cache);
            }
            
        }
    }
}
