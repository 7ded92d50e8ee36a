/*
 * Marks a handler class with the position OrderedPipelineInspector sorts it by.
 */
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class OrderHandleAttribute : Attribute
    {
        public int Order { get; set; }
    }
}
