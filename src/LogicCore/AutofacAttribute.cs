/*
 * Marks the classes that App registers in the Autofac container.
 */
using System;

namespace Duplicator.LogicCore
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AutofacAttribute : Attribute
    {
        public AutofacAttribute(bool register)
        {
            Register = register;
        }

        public bool Register { get; }
    }
}
