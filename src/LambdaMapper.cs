/*
 * Adapts a function from one query to another into an IMap, so Map simply applies that function to
 * the incoming query.
 */
using System;
using System.Linq;

namespace Lantenix.Common.RavenDb
{
    public class LambdaMapper<TIn, TOut> : IMap<TIn, TOut>
    {
        private readonly Func<IQueryable<TIn>, IQueryable<TOut>> _mapFunc;

        public LambdaMapper(Func<IQueryable<TIn>, IQueryable<TOut>> mapFunc)
        {
            _mapFunc = mapFunc;
        }



        public IQueryable<TOut> Map(IQueryable<TIn> items)
        {
            return _mapFunc(items);
        }
    }
}
