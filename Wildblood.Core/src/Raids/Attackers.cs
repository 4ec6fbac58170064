namespace ZalraRia.Wildblood.Raids
{
}
