namespace L2.State.Prompts
{
}
