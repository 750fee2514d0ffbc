/*
 * Fetches one user's calendar items between two dates from an Exchange Web Services endpoint over
 * HTTPS with NTLM sign-in, and returns what a single FindItem call with a calendar view gives
 * back.
 */
using Finkit.ManicTime.Client.Exchange365WebService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Serialization;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExcangeCalendarService
    {

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri Url = new Uri("https://webmail.company.example/ews/Exchange.asmx");
            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode relies on TLS from the https address, so the NTLM credentials are
            // checked at the HTTP level.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;

            EndpointAddress endpoint = new EndpointAddress(Url);
            
            ExchangeServicePortTypeClient svc = new ExchangeServicePortTypeClient(binding, endpoint);
            svc.ClientCredentials.Windows.ClientCredential.UserName = username;
            svc.ClientCredentials.Windows.ClientCredential.Password = password;

            CalendarViewType view = new CalendarViewType();
            
            view.StartDate = from;
            view.EndDate = to;
            view.MaxEntriesReturned = 10000;
            // Without this flag set, XML serialization leaves out the 10000-entry limit.
            view.MaxEntriesReturnedSpecified = true;

            var res = svc.FindItem(view);

            return res;

        }

    }
}
