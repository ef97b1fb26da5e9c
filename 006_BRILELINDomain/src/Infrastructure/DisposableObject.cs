using System;

namespace BRILELIN.Infrastructure
{
    /// <summary>
    /// 释放模式基类：Dispose() 调用 Dispose(true) 并取消终结。
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        ~DisposableObject()
        {
            // From the finalizer disposing is false, so implementations must not touch other
            // managed objects then.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
