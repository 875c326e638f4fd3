/*
 * Builds Dynamics computations over a Var: accessors for its Env and its value computation, plus
 * increment and decrement computations chained from small FSharpFunc closures. For an increment,
 * IncValue wraps a ReadForIncrement in Delay, so nothing happens until the returned computation
 * runs. Then ReadForIncrement binds the variable's Value, IncrementValue adds Amount and binds
 * SetValue, and IncrementDone ends the chain with unit. Each closure holds the amount and variable
 * it was constructed with in public fields.
 */
namespace Torvatia.Aivika
{
    using Microsoft.FSharp.Core;
    using System;
    using System.Runtime.CompilerServices;

    [CompilationMapping(SourceConstructFlags.Module), CompilationRepresentation(CompilationRepresentationFlags.ModuleSuffix)]
    public static class VarModule
    {
        [CompilationSourceName("decValue"), CompilationArgumentCounts(new int[] { 1, 1 })]
        public static Dynamics<Unit> DecValue<T0>(T0 amount, Var<T0> v)
        {
            return DynamicsWorkflow.dynamics.Delay<Unit>(new ReadForDecrement<T0>(amount, v));
        }

        [CompilationSourceName("env")]
        public static Env Env<T0>(Var<T0> v)
        {
            return v.e;
        }

        [CompilationSourceName("incValue"), CompilationArgumentCounts(new int[] { 1, 1 })]
        public static Dynamics<Unit> IncValue<T0>(T0 amount, Var<T0> v)
        {
            // Delay defers the read until the computation runs, so the increment uses the value
            // current at run time: a Var holding 3 when IncValue(2, v) is built but 10 when it
            // runs ends at 12.
            return DynamicsWorkflow.dynamics.Delay<Unit>(new ReadForIncrement<T0>(amount, v));
        }

        [CompilationSourceName("value")]
        public static Dynamics<T0> Value<T0>(Var<T0> v)
        {
            // Returns the variable's stored value computation itself; the value is read only when
            // that computation runs.
            return v.value;
        }

        [Serializable]
        internal class IncrementDone : FSharpFunc<Unit, Dynamics<Unit>>
        {
            internal IncrementDone()
            {
            }

            public override Dynamics<Unit> Invoke(Unit result)
            {
                // Passing null yields F# unit, so the finished increment produces no result.
                return DynamicsWorkflow.dynamics.Return<Unit>(null);
            }
        }

        [Serializable]
        internal class IncrementValue<T0> : FSharpFunc<T0, Dynamics<Unit>>
        {
            public T0 Amount;
            public Var<T0> Variable;

            internal IncrementValue(T0 amount, Var<T0> variable)
            {
                this.Amount = amount;
                this.Variable = variable;
            }

            public override Dynamics<Unit> Invoke(T0 current)
            {
                // AdditionDynamic resolves + for T0 at run time, so a T0 without an addition
                // operator fails only when this runs; with current 5 and Amount 2 it calls
                // SetValue(7), and Bind runs that write before IncrementDone.
                return DynamicsWorkflow.dynamics.Bind<Unit, Unit>(this.Variable.SetValue(LanguagePrimitives.AdditionDynamic<T0, T0, T0>(current, this.Amount)), new VarModule.IncrementDone());
            }
        }

        [Serializable]
        internal class ReadForIncrement<T0> : FSharpFunc<Unit, Dynamics<Unit>>
        {
            public T0 Amount;
            public Var<T0> Variable;

            internal ReadForIncrement(T0 amount, Var<T0> variable)
            {
                this.Amount = amount;
                this.Variable = variable;
            }

            public override Dynamics<Unit> Invoke(Unit unitVar)
            {
                // Binding Variable.Value reads the variable again on every run, so running the
                // same increment computation twice adds Amount twice.
                return DynamicsWorkflow.dynamics.Bind<T0, Unit>(this.Variable.Value, new VarModule.IncrementValue<T0>(this.Amount, this.Variable));
            }
        }

        [Serializable]
        internal class DecrementDone : FSharpFunc<Unit, Dynamics<Unit>>
        {
            internal DecrementDone()
            {
            }

            public override Dynamics<Unit> Invoke(Unit result)
            {
                return DynamicsWorkflow.dynamics.Return<Unit>(null);
            }
        }

        [Serializable]
        internal class DecrementNotSupported<T0> : FSharpFunc<T0, Dynamics<Unit>>
        {
            public T0 Amount;
            public Var<T0> Variable;

            internal DecrementNotSupported(T0 amount, Var<T0> variable)
            {
                this.Amount = amount;
                this.Variable = variable;
            }

            public override Dynamics<Unit> Invoke(T0 current)
            {
                throw new NotSupportedException();
            }
        }

        [Serializable]
        internal class ReadForDecrement<T0> : FSharpFunc<Unit, Dynamics<Unit>>
        {
            public T0 Amount;
            public Var<T0> Variable;

            internal ReadForDecrement(T0 amount, Var<T0> variable)
            {
                this.Amount = amount;
                this.Variable = variable;
            }

            public override Dynamics<Unit> Invoke(Unit unitVar)
            {
                return DynamicsWorkflow.dynamics.Bind<T0, Unit>(this.Variable.Value, new VarModule.DecrementNotSupported<T0>(this.Amount, this.Variable));
            }
        }
    }
}
