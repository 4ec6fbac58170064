using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Config
{
}
