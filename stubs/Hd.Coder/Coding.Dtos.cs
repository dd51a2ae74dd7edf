// Stand-in for Hd.Coder: the code request.
using Volo.Abp;

namespace Hd.Coder.Coding.Dtos;

public class GetCodeRequestDto
{
    public string BusinessName { get; set; }
    public List<NameValue> Parameters { get; set; }
}
