/*
 * Contract exposing a subject that carries OrganizationDto values, plus a parameterless Start
 * method.
 */
using Clients.Ixtano.Models;
using System.Reactive.Subjects;

namespace Clients.Ixtano.Interfaces
{
    public interface IWebSocketClient
    {
        /// <summary>
        /// Обновить статус
        /// </summary>
        ISubject<OrganizationDto> GetChangeOrganizationSetting();

        void Start();
    }
}
