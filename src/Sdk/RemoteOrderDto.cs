/*
 * Shape of each order in the JSON list that EventingRemoteService deserializes.
 */
namespace Jalrizo.Esc.Sdk.Dtos;

public class RemoteOrderDto
{
    public string OrderCode { get; set; }
    public string OrderTitle { get; set; }
    public string OrderStatu { get; set; }
}
