/*
 * Works out a log query's date window from request JSON: the start is kept no earlier than today
 * minus the LOG_RANGE setting, the end defaults to a year ahead, and one day is added to the end.
 * The error message is returned, and the window is still set through the out parameter when an
 * error occurs.
 */
using System;
using System.Collections.Generic;
using SoldierData.EnterprizeV4;
using CounsellorBL.Helper;
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.LogisticsUtil;

namespace CounsellorBL.BLStructure
{
    public class ScheduleRange
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public static string ParseLogStartEnd(string i_sTarget, JArray i_jaData, out ScheduleRange o_srResult)
        {
            string sResult = null;
            int nDefaultLogRange = 14;
            // Only a successful lookup holding an integer value overrides the 14-day default.
            if (null == SystemSettingHelper.GetSetting("LOG_RANGE", out var tbSetting))
                if (Int32.TryParse(tbSetting?.key_value, out int nRange))
                    nDefaultLogRange = nRange;
            DateTime dtNow = DateTime.Now.Date;
            DateTime dtMin = dtNow.AddDays(-1 * nDefaultLogRange);

            var oResult = new ScheduleRange {Start = dtMin, End = dtNow.AddYears(1),};

            try
            {
                if (i_jaData == null || i_jaData.Count == 0)
                {
                    sResult = "msg.param_not_expected";
                }
                else
                {
                    var dicData = i_jaData[0]["wheredata"].ToObject<Dictionary<string, object>>();
                    // Example with range 14: a requested start 30 days ago stays at 14 days ago,
                    // while one 3 days ago is taken as given.
                    if (dicData.ContainsKey(i_sTarget + "_start") &&
                        DateTime.TryParse(dicData[i_sTarget + "_start"].ToString(), out var dtValue))
                        if (dtValue > oResult.Start)
                            oResult.Start = dtValue;
                    // An end on or before the minimum start is ignored and the one-year default
                    // kept.
                    if (dicData.ContainsKey(i_sTarget + "_end") &&
                        DateTime.TryParse(dicData[i_sTarget + "_end"].ToString(), out var dt2Value))
                        if (dt2Value > dtMin)
                            oResult.End = dt2Value;
                    // Applied to whichever end was chosen; the empty-array path skips this step.
                    oResult.End = oResult.End.AddDays(1);
                }
            }
            catch (Exception ex)
            {
                sResult = Util.GetLastExceptionMsg(ex);
            }

            o_srResult = oResult;
            return sResult;
        }
    }
}
