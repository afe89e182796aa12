using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Data
{
    /// <summary>
    /// The tables of the e-mail queue, seen through their interfaces.
    /// </summary>
    public interface IEmailNoteDbContext<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// The signed-in user the context works for.
        /// </summary>
        string UserName { get; set; }

        IEntitySet<IEmailNote<TKey>> EmailNote { get; }
        IEntitySet<IEmailQueue<TKey>> EmailQueue { get; }
        IEntitySet<IEmailTemplate<TKey>> EmailTemplate { get; }
        IEntitySet<IEmailNoteLink<TKey>> EmailNoteLink { get; }
        IEntitySet<IAttachment<TKey>> Attachment { get; }
        IEntitySet<IAttachmentLink<TKey>> AttachmentLink { get; }
        IEntitySet<IEmailNoteUserSettings<TKey>> EmailNoteUserSettings { get; }

        DatabaseFacade Database { get; }
        int SaveChanges();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A table queried and changed through an interface of its entity.
    /// </summary>
    public interface IEntitySet<T> : IQueryable<T> where T : class
    {
        /// <summary>
        /// Creates an entity of the table, not yet added.
        /// </summary>
        T New();
        T Find(params object[] keyValues);
        ValueTask<T> FindAsync(params object[] keyValues);
        void Add(T entity);
        void Remove(T entity);
    }

    /// <summary>
    /// An EF Core set of TEntity seen as a set of TInterface; queries run on the set's own provider.
    /// </summary>
    public class EntitySet<TInterface, TEntity> : IEntitySet<TInterface> where TInterface : class where TEntity : class, TInterface, new()
    {
        private readonly DbSet<TEntity> set;

        public EntitySet(DbSet<TEntity> set)
        {
            this.set = set;
        }

        public TInterface New() => new TEntity();
        public TInterface Find(params object[] keyValues) => set.Find(keyValues);
        public async ValueTask<TInterface> FindAsync(params object[] keyValues) => await set.FindAsync(keyValues);
        public void Add(TInterface entity) => set.Add((TEntity)entity);
        public void Remove(TInterface entity) => set.Remove((TEntity)entity);

        public Type ElementType => typeof(TInterface);
        public Expression Expression => ((IQueryable)set).Expression;
        public IQueryProvider Provider => ((IQueryable)set).Provider;
        public IEnumerator<TInterface> GetEnumerator() => ((IEnumerable<TEntity>)set).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
