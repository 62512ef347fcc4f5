using Clients.Ixtano.Models;
using System.Reactive.Subjects;

namespace Clients.Ixtano.Interfaces
{
    public interface IWebSocketClient
    {
        #region ' Snippet 1 '

        /// <summary>
        /// Обновить статус
        /// </summary>
        ISubject<OrganizationDto> GetChangeOrganizationSetting();

        #endregion

        void Start();
    }
}
