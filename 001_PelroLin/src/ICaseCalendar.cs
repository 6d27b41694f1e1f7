/*
 * Declares calendar operations a platform implements: add an entry, check whether an event exists,
 * and update an existing entry.
 */
using System;

namespace PelroLin
{
    public interface ICaseCalendar
    {
        int InsertNewCalData(string sCcn, string sText, DateTime dtStart, string sLocation, string sSecLine);
        bool EventExist(string sEventId, string sExtEventId, string sCcn, DateTime dtDate);
        int UpdateCalData(string sId, string sExtEventId, int nCalTableRowId, string sCcn, DateTime dtDate);
    }
}
