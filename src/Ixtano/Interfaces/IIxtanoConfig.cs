/*
 * Configuration for the Ixtano clients: a token and URL pair for the menu API and another for the
 * organization API, plus the terminal ID.
 */
namespace Clients.Ixtano.Interfaces
{
    public interface IIxtanoConfig
    {
        string MenuToken { get; set; }

        string MenuUrl { get; set; }

        string OrganizationToken { get; set; }

        string OrganizationUrl { get; set; }

        string TerminalId { get; set; }
    }
}
