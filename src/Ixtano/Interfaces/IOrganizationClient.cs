using Clients.Ixtano.Models;
using System.Collections.Generic;

namespace Clients.Ixtano.Interfaces
{
    public interface IOrganizationClient
    {
        /// <summary>
        /// получить настройки ресторана(ID терминала последовательно на Организации)
        /// </summary>
        IEnumerable<OrganizationDto> GetOrganizations();

        /// <summary>
        /// Получить веб-сокет адрес
        /// </summary>
        string GetWebSocketAddress();

        /// <summary>
        /// OrganizationClient returns an empty string, not null, when the call or the server's
        /// success flag fails.
        /// </summary>
        string GetWebSocketAuth(string sessionId, string chanelName);

        string GetQrCodeValue();

        /// <summary>
        /// OrganizationClient matches by substring of the id and returns null when nothing matches.
        /// </summary>
        OrganizationDto GetOrganization(string organizationId);

        /// <summary>
        /// получить настройки ресторана
        /// </summary>
        OrganizationDto GetOrganization();
    }
}
