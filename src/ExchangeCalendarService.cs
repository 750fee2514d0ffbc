/*
 * Fetches calendar items for one account from the Exchange Online web service, building a SOAP
 * client over HTTPS with username and password credentials and asking for a calendar view bounded
 * by the given start and end dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Finkit.ManicTime.Client.Exchange365WebService;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var uri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

            var binding = new BasicHttpBinding();
            // Transport security requires the https endpoint above, and the basic credentials are
            // sent with each HTTP request.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            var endpoint = new EndpointAddress(uri);

            var exchangeService = new ExchangeServicePortTypeClient(binding, endpoint);
            exchangeService.ChannelFactory.Credentials.UserName.UserName = username;
            exchangeService.ChannelFactory.Credentials.UserName.Password = password;

            var request = new CalendarViewType();
            request.StartDate = from;
            request.EndDate = to;
            request.MaxEntriesReturned = 50;
            // Without this flag set to true, the serializer leaves the optional 50-entry limit out
            // of the request.
            request.MaxEntriesReturnedSpecified = true;

            // The call runs synchronously, and its result is returned unchanged.
            var items = exchangeService.GetCalendarItems(request);

            return items;
        }
    }
}
