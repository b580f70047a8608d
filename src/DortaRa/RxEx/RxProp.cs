using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Newtonsoft.Json;

namespace DortaRa.RxEx
{
    /// <summary>
    /// A value that tells its subscribers the current value at once, then every change.
    /// </summary>
    public class RxProp<T> : IObservable<T>
    {
        readonly BehaviorSubject<T> subject;

        public RxProp() : this(default) { }

        public RxProp(T initial)
        {
            subject = new BehaviorSubject<T>(initial);
        }

        public T Value
        {
            get => subject.Value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(subject.Value, value))
                    subject.OnNext(value);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer) => subject.Subscribe(observer);
    }

    /// <summary>
    /// Writes an RxProp as its value, and reads a value into the RxProp already there.
    /// </summary>
    public class RxPropConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(RxProp<>);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.GetType().GetProperty(nameof(RxProp<int>.Value)).GetValue(value));
        }

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            existing ??= Activator.CreateInstance(t);
            t.GetProperty(nameof(RxProp<int>.Value)).SetValue(existing, serializer.Deserialize(reader, t.GetGenericArguments()[0]));
            return existing;
        }
    }
}
