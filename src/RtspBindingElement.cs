/*
 * An HTTP transport binding element that reports rtsp as its scheme; every other override passes
 * straight to HttpTransportBindingElement, so channel building and property lookups behave as for
 * HTTP.
 */
using System.ServiceModel.Channels;

sealed class RtspBindingElement : HttpTransportBindingElement
{
    /// <summary>
    /// The base clone constructor copies all settings of the given HTTP element, leaving the scheme
    /// as the only difference.
    /// </summary>
    internal RtspBindingElement(HttpTransportBindingElement elementToBeCloned)
        : base(elementToBeCloned)
    {
    }

    public override string Scheme
    {
        get
        {
            // Bindings built from this element report this scheme instead of http.
            return "rtsp";
        }
    }

    public override bool CanBuildChannelListener<TChannel>(System.ServiceModel.Channels.BindingContext context)
    {
        return base.CanBuildChannelListener<TChannel>(context);
    }

    public override bool CanBuildChannelFactory<TChannel>(System.ServiceModel.Channels.BindingContext context)
    {
        return base.CanBuildChannelFactory<TChannel>(context);
    }

    public override System.ServiceModel.Channels.IChannelFactory<TChannel> BuildChannelFactory<TChannel>(System.ServiceModel.Channels.BindingContext context)
    {
        return base.BuildChannelFactory<TChannel>(context);
    }

    public override System.ServiceModel.Channels.IChannelListener<TChannel> BuildChannelListener<TChannel>(System.ServiceModel.Channels.BindingContext context)
    {
        return base.BuildChannelListener<TChannel>(context);
    }

    public override T GetProperty<T>(System.ServiceModel.Channels.BindingContext context)
    {
        return base.GetProperty<T>(context);
    }
}
