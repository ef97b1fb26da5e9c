namespace MutationPipeBRILELIN.NamePipe
{
    interface INamePipeClient
    {
        /// <summary>
        /// Returns a status code where 0 means success. NamePipeClient returns it as soon as the
        /// write is queued.
        /// </summary>
        int SendPipeMsg(string message);
    }
}
