using Common.Message.TerminalMessages;

namespace SOLRANEX.TerminalManagement
{
    public class BuildConfigurationProfile : BuildConfigurationProfile<BuildConfigurationProfileReq, BuildConfigurationProfileRes>
    {
    }
}
