namespace ZalraRia.Wildblood.Transfers
{
}
