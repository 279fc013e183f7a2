/*
 * Fetches calendar items in a date range from Exchange Web Services over HTTPS with basic
 * credentials. The public method builds the binding, client and calendar view, then passes them to
 * the private overload. That overload sends a FindItem request on the calendar folder and unpacks
 * the first response message. The client is closed once the overload returns, or aborted and the
 * error rethrown if it fails.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    /// <summary>
    /// The Exchange Web Services address; the EWS_ADDRESS setting may point it elsewhere.
    /// </summary>
    private static string OFFICE_365_EXCHANGE_CALENDAR_API =>
        Environment.GetEnvironmentVariable("EWS_ADDRESS") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var uri = new Uri(OFFICE_365_EXCHANGE_CALENDAR_API);
        // Transport security sends the call over HTTPS, and Basic puts the username and password
        // set below into each request.
        var binding = new BasicHttpBinding
        {
            Security =
            {
                Mode = BasicHttpSecurityMode.Transport,
                Transport =
                {
                    ClientCredentialType = HttpClientCredentialType.Basic
                }
            }
        };
        var endpointAddress = new EndpointAddress(uri);

        var client = new ExchangeServicePortTypeClient(binding, endpointAddress);
        client.ClientCredentials.UserName.UserName = username;
        client.ClientCredentials.UserName.Password = password;

        // The 500 cap is sent only because MaxEntriesReturnedSpecified is true; without that flag
        // the serializer leaves the limit out.
        var calendarView = new CalendarViewType
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 500,
            MaxEntriesReturnedSpecified = true
        };

        // The client is closed after the request, or aborted when the request fails.
        try
        {
            var calendarItems = GetCalendarItems(client, calendarView);
            client.Close();
            return calendarItems;
        }
        catch
        {
            client.Abort();
            throw;
        }
    }

    private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient connector, CalendarViewType calendarView)
    {
		var findItemRequest = new FindItemType();
		findItemRequest.ParentFolderIds = new[]
		{
			new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar }
		};
		findItemRequest.ItemShape = new ItemResponseShapeType
		{
			BaseShape = DefaultShapeNamesType.AllProperties
		};
		findItemRequest.Item = calendarView;
		// Shallow traversal reads only items directly in the calendar folder.
		findItemRequest.Traversal = ItemQueryTraversalType.Shallow;

		FindItemResponse response = connector.FindItem(
			new FindItemRequest { DateTimePrecision = DateTimePrecisionType.Seconds, FindItem = findItemRequest }
		);

		// Only the first response message is checked; any non-success class becomes an exception
		// carrying its code and text.
		if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
		{
			throw new Exception($"{response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
		}

		var findItemResponse = (FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0];

		var foundItems = (ArrayOfRealItemsType)findItemResponse.RootFolder.Item;

		// Null Items becomes an empty array, so callers get an empty sequence rather than null.
		if (foundItems.Items == null)
		{
			return Array.Empty<CalendarItemType>();
		}

		// Cast is lazy: an item that is not a CalendarItemType throws only when the caller
		// enumerates it.
		return foundItems.Items.Cast<CalendarItemType>();
	}
}
