/*
 * Defines a WCF binding that behaves as WebHttpBinding but reports the "rtsp" scheme. It swaps the
 * transport element for an RtspBindingElement that wraps the original HTTP transport element. The
 * channel factory and listener overrides pass straight through to the base class.
 */
using System.ServiceModel.Channels;

internal sealed class RtspBinding : System.ServiceModel.WebHttpBinding
{
    public RtspBinding() : base()
    {
    }

    public override string Scheme
    {
        get
        {
            return "rtsp";
        }
    }

    public override BindingElementCollection CreateBindingElements()
    {
        BindingElementCollection elements = base.CreateBindingElements();
        // Index 1 of the base collection is cast to HttpTransportBindingElement. The cast throws
        // InvalidCastException if a different element type sits at that position.
        elements[1] = new RtspBindingElement((HttpTransportBindingElement)elements[1]);
        return elements;
    }

    public override bool CanBuildChannelListener<TChannel>(BindingParameterCollection parameters)
    {
        return base.CanBuildChannelListener<TChannel>(parameters);
    }

    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingParameterCollection parameters)
    {
        return base.BuildChannelListener<TChannel>(parameters);
    }

    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingParameterCollection parameters)
    {
        return base.BuildChannelFactory<TChannel>(parameters);
    }

    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(params object[] parameters)
    {
        return base.BuildChannelListener<TChannel>(parameters);
    }

    public override bool CanBuildChannelFactory<TChannel>(BindingParameterCollection parameters)
    {
        return base.CanBuildChannelFactory<TChannel>(parameters);
    }
}
