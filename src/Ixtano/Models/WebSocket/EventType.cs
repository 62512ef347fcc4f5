using System.Runtime.Serialization;

namespace Clients.Ixtano.Models.WebSocket
{
    /// <summary>
    /// With a converter that honours EnumMember, these strings, not the member names, are the wire
    /// values. Changing one stops it matching the server's event names.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Команда подписаться на канал
        /// </summary>
        [EnumMember(Value = "pusher:subscribe")]
        Subscribe,

        /// <summary>
        /// Подписались на канал
        /// </summary>
        [EnumMember(Value = "pusher_internal:subscription_succeeded")]
        IsSubscribe,

        /// <summary>
        /// Ошибка
        /// </summary>
        [EnumMember(Value = "pusher:error")]
        Error,

        /// <summary>
        /// Подключились
        /// </summary>
        [EnumMember(Value = "pusher:connection_established")]
        Connection,

        /// <summary>
        /// Обновить данные.
        /// </summary>
        [EnumMember(Value = "App\\Events\\OrganizationFiscalsUpdated")]
        Update
    }
}
