/*
 * Disposable encoder controller: StartEncoder and AbortEncoder drive it, Phase reports its current
 * stage, and two events report progress and completion.
 */
namespace MovieStudio.Classes
{
   using System;

   public interface IProjectEncoder : IDisposable
   {
      ProjectEncoder.EncoderPhase Phase { get; }

      void AbortEncoder ();
      void StartEncoder ();

      event ProjectEncoder.FinishedEncodingCallbackEvent FinishedEncodingCallback;
      event ProjectEncoder.EncodingProgress VideoEncoderCallback;
   }
}
